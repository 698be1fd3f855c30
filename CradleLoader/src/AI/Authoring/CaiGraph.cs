/*
 * Graph helpers for the validator. TryFindCycle walks depth-first from every node and reports the
 * first node it meets again while that node is still on the current path.
 */
namespace CradleLoader.AI.Authoring
{
    using System;
    using System.Collections.Generic;

    public static class CaiGraph
    {
        public static bool TryFindCycle(IEnumerable<string> nodes, Func<string, IEnumerable<string>> next, out string cycleNode)
        {
            // Nodes on the current path are "open"; fully explored ones are "done" and are never
            // walked again, so each node is expanded once.
            var open = new HashSet<string>(StringComparer.Ordinal);
            var done = new HashSet<string>(StringComparer.Ordinal);
            string found = null;

            bool Visit(string id)
            {
                if (done.Contains(id))
                    return false;
                if (!open.Add(id))
                {
                    found = id;
                    return true;
                }
                foreach (string child in next(id) ?? Array.Empty<string>())
                {
                    if (Visit(child))
                        return true;
                }
                open.Remove(id);
                done.Add(id);
                return false;
            }

            foreach (string id in nodes)
            {
                if (Visit(id))
                {
                    cycleNode = found;
                    return true;
                }
            }
            cycleNode = null;
            return false;
        }
    }
}
