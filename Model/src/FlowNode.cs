/*
 * Describes one step shown for a flow: node name, integer status, opinion text, actor name,
 * optional action time and extra key pairs.
 */
using System;
using System.Collections.Generic;
using Futil;

namespace Model
{
    public class FlowNode
    {
        public String NODENAME { get; set; } //节点名
        public Int32 STATUS { get; set; } //是否已处理
        public String OPINION { get; set; }//处理结果
        public String ACTORNAME { get; set; }//办理人
        public Nullable<DateTime> ACTTIME { get; set; }//办理时间
        public List<Key> KEYS { get; set; } //键值对
    }
}
