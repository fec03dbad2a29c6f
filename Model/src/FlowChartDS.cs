/*
 * Pairs a list of current FlowNode entries with a list of historical ones. Neither list is created
 * here, so both start null.
 */
using System.Collections.Generic;

namespace Model
{
    public class FlowChartDS
    {
        public List<FlowNode> REALDS { get; set; } //当前正在执行
        public List<FlowNode> HISTORYDS { get; set; } //历史记录
    }
}
