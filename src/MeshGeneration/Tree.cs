/*
 * Holds a generic tree in which each node keeps one value and its own list of child nodes. Callers
 * build it by setting values and child lists, and GetDescendants walks everything below a node in
 * pre-order.
 */
using System.Collections.Generic;

namespace MeshGeneration
{
    /// <summary>
    /// A tree node: a value and its children.
    /// </summary>
    internal class Tree<T>
    {
        private T value;
        private List<Tree<T>> children = new List<Tree<T>>();

        internal Tree(T value)
        {
            this.value = value;
        }

        internal T GetValue()
        {
            return value;
        }

        internal void SetValue(T value)
        {
            this.value = value;
        }

        /// <summary>
        /// The list is stored by reference, not copied, so later changes to the caller's list
        /// change this node's children, and GetChildren hands back that same list.
        /// </summary>
        internal void SetChildren(List<Tree<T>> children)
        {
            this.children = children;
        }

        internal List<Tree<T>> GetChildren()
        {
            return children;
        }

        /// <summary>
        /// Every node below this one, depth first.
        /// </summary>
        internal IEnumerable<Tree<T>> GetDescendants()
        {
            foreach (Tree<T> child in children)
            {
                yield return child;
                // Each child is yielded before its own subtree, and the recursion nests one
                // iterator per level of depth.
                foreach (Tree<T> node in child.GetDescendants())
                {
                    yield return node;
                }
            }
        }
    }
}
