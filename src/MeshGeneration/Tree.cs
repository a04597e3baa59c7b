using System.Collections.Generic;

namespace MeshGeneration
{
    /// <summary>
    /// A tree node: a value and its children.
    /// </summary>
    internal class b<T>
    {
        private T value;
        private List<b<T>> children = new List<b<T>>();

        internal b(T value)
        {
            this.value = value;
        }

        internal T A()
        {
            return value;
        }

        internal void A(T value)
        {
            this.value = value;
        }

        internal void A(List<b<T>> children)
        {
            this.children = children;
        }

        internal List<b<T>> B()
        {
            return children;
        }

        /// <summary>
        /// Every node below this one, depth first.
        /// </summary>
        internal IEnumerable<b<T>> E()
        {
            foreach (b<T> child in children)
            {
                yield return child;
                foreach (b<T> node in child.E())
                {
                    yield return node;
                }
            }
        }
    }
}
