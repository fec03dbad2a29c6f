/*
 * Bundles portal data in four lists: one of resources, one of TKey and two of Key. Each list is
 * created empty, so callers can add to it directly.
 */
using System.Collections.Generic;
using Futil;

namespace Model
{
    public class PORTAL_OBJ
    {
        public List<Org_resource> Org_Resource_App_List = new List<Org_resource>();    //门户应用
        public List<TKey> Lastest = new List<TKey>();    //index_lstf 最近访问
        public List<Key> visits = new List<Key>();   //index_r2x3-1  报表下载次数
        public List<Key> size = new List<Key>();     //index_r2x3-2  报表存储容量
    }
}
