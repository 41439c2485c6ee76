/*
 * Enumerates a node and all of its descendants lazily, depth-first, with each node yielded before
 * its children.
 */
using System.Collections.Generic;
using AX.ST.Semantic.Tree;

namespace AxUnit.Analyzer
{
	internal static class SemanticTreeExtensions
	{
        public static IEnumerable<ISemanticNode> Flatten(this ISemanticNode node)
        {
            yield return node;
            foreach (var childNode in node.ChildNodes)
            {
                foreach (var subChild in Flatten(childNode))
                {
                    yield return subChild;
                }
            }
        }
    }
}
