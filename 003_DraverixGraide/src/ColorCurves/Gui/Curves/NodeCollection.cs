/*
 * Read-only list view over a curve's nodes that stores none itself. Every access asks curve.Effect
 * for counts, ids or indexes keyed by curve.Index, and wraps each id in a new Node. All mutating
 * members throw InvalidOperationException. The enumerator re-reads Count and the indexer on each
 * step, so it reflects the effect's current state rather than a snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Provides a collection to access the nodes of a spline curve.
    /// </summary>
    class NodeCollection : IList<Node>
    {
        private Curve curve;

        public NodeCollection(Curve curve)
        {
            this.curve = curve;
        }

        #region IList<Node> Members

        public Node this[int index]
        {
            get
            {
                // Maps the position to a node id through the effect; a negative id means there is
                // no node there. Each read returns a new Node object.
                int id = curve.Effect.GetNodeId(curve.Index, index);
                if (id < 0) throw new ArgumentOutOfRangeException();
                return new Node(curve, id);
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Gets the index of the specified node.
        /// </summary>
        public int IndexOf(Node item)
        {
            // Null items and nodes of another curve return -1 without querying the effect.
            if (item == null || !curve.Equals(item.Curve)) return -1;
            return curve.Effect.GetNodeIndex(curve.Index, item.Id);
        }

        /// <inheritdoc />
        public void Insert(int index, Node item)
        {
            throw new InvalidOperationException();
        }

        /// <inheritdoc />
        public void RemoveAt(int index)
        {
            throw new InvalidOperationException();
        }

        #endregion

        #region ICollection<Node> Members

        /// <inheritdoc />
        public void Add(Node item)
        {
            throw new InvalidOperationException();
        }

        /// <inheritdoc />
        public void Clear()
        {
            throw new InvalidOperationException();
        }

        /// <inheritdoc />
        public bool Contains(Node item)
        {
            return (IndexOf(item) >= 0);
        }

        /// <inheritdoc />
        public int Count
        {
            get { return curve.Effect.GetNodeCount(curve.Index); }
        }

        /// <inheritdoc />
        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <inheritdoc />
        public void CopyTo(Node[] array, int arrayIndex)
        {
            // Count is re-read on every iteration, and the array must have room for Count items
            // starting at arrayIndex.
            for (int i = 0; i < Count; i++)
                array[arrayIndex + i] = this[i];
        }

        /// <inheritdoc />
        public bool Remove(Node item)
        {
            throw new InvalidOperationException();
        }

        #endregion

        #region IEnumerable<Node> Members

        public IEnumerator<Node> GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion

        /// <summary>
        /// Provides an enumerator for a collection of nodes.
        /// </summary>
        private class Enumerator : IEnumerator<Node>
        {
            private NodeCollection collection;
            /// <summary>
            /// -1 places the cursor before the first node, and Reset returns it there.
            /// </summary>
            private int position = -1;

            /// <summary>
            /// Initializes a new instance of the Enumerator class.
            /// </summary>
            public Enumerator(NodeCollection collection)
            {
                this.collection = collection;
            }
            
            /// <inheritdoc />
            public Node Current
            {
                // Fetches the node again on every access rather than caching it.
                get { return collection[position]; }
            }

            /// <inheritdoc />
            object IEnumerator.Current
            {
                get { return collection[position]; }
            }

            /// <inheritdoc />
            public void Dispose()
            {
            }

            /// <inheritdoc />
            public bool MoveNext()
            {
                // Past the end the position stops advancing, so repeated calls keep returning
                // false. Example with Count 2: positions 0 and 1 return true, 2 returns false, and
                // further calls return here.
                if (position >= collection.Count) return false;
                position++;
                return (position < collection.Count);
            }

            /// <inheritdoc />
            public void Reset()
            {
                position = -1;
            }
        }
    }
}
