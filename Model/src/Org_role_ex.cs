/*
 * Wraps a role with a Res string field, which starts null, and a resource tree list, which starts
 * empty.
 */
using System.Collections.Generic;
using Futil;

namespace Model
{
    public class Org_role_ex
    {
        public Org_role Org_role {get; set;}
        public string Res;
        public List<fTreeNode> ResourceTree = new List<fTreeNode>();

    }
}
