using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace HMI.Utils
{
    /// <summary>
    /// This generic class provides a list-based priority queue implementation based on a binary heap.
    /// The heap structure is a binary tree stored in a list, where the children of the node at index i are kept at indices 2i+1 and 2i+2. <p/>
    /// Data that needs to be maintained in a priority queue is wrapped in a PriorityNode and contained in an instance of the PriorityQueue class.
    /// Both classes are declared generically to easily accomodates containment of different types of class objects, and the two are delared as taking the same type
    /// parameters in order maintain consistent and typesafe operability. <p/>
    /// The type parameter KEY serves as a prioritization field, declared to accommodate classes that implement IComparable.
    /// It serves as a comparison method for structuring priority as well as the preservation of ordering within the data structure during insertion and removal from the queue.
    /// The type parameter VALUE serves as a marker for the type of data being maintained. <p/>
    /// A binary flag is used to declare the the prioritization level.  A false value supports a min-level heap implementation, while a true value implements a max-level heap.
    /// This flag should not be modified once set, since this may rearrange the priority of data within the data structure that was previously maintained. <p/>
    /// The data node prioritization is accomplished by establishing a key field that allows a binary comparison of the two fields.<p/>
    /// A .NET List is not thread safe, so every queue operation takes a lock on a private mutex object before accessing the heap.
    /// </summary>
    public partial class PriorityQueue<K, V> where K : IComparable<K>
    {
        /// <summary>
        /// The DescendingKeyOrder should be declared <code>false</code> for ascending ordering and set to <code>true</code>
        /// for descending ordering.  A setting of True provides a value of "Highest" to be serviced first, whereas a false is a value of "Lowest". <p/>
        /// This property is declared to be read-only and modification should not be permitted in order to prevent this value from changing once the queue
        /// contains elements.
        /// </summary>
        public bool DescendingKeyOrder
        {
            // Set only by the constructor, so the heap order can never flip while the queue holds
            // nodes.
            get;
            private set;
        }

        public int Count
        {
            get
            {
                // Read without taking dataMutex, so a concurrent Enqueue or Dequeue can make the
                // value stale as soon as it is returned.
                return heap.Count;
            }

            private set
            {

            }
        }

        #region Members

        /// <summary>
        /// Declares the List object based upon the PriorityNode class, where the KEY and VALUE types were supplied by the generic client class that invoked the PriorityQueue.
        /// </summary>
        private List<PriorityNode<K, V>> heap = new List<PriorityNode<K, V>>();

        /// <summary>
        /// Lock object that protects the heap. All queue operations that read or change the heap take this lock,
        /// so that only one call accesses the queue at a time and the queue is not modified while it is being read, or vice versa.
        /// </summary>
        private object dataMutex = new object();
        #endregion
        #region Methods
        /// <summary>
        /// Constructor for PriorityQueue class.
        /// </summary>
        /// <param name="descending">Level of priority order for internal heap structure.</param>
        public PriorityQueue(bool descending = true)
        {
            this.DescendingKeyOrder = descending;
        }

        #region Queue Management Methods

        /// <summary>
        /// Used to create a new PriorityNode instance containing the supplied data.  
        /// The instance is created by the method, allowing the client the convenience of calling this method without being obliged to access the constructor for the PriorityNode
        /// class.
        /// </summary>
        /// <param name="k">The KEY target-type specified by the client</param>
        /// <param name="v">The VALUE parameter type supplied by the client</param>
        public void Enqueue(K k, V v)
        {
            lock (dataMutex)            //Only one thread may access this section of code at a time.
            {
                PriorityNode<K, V> node = new PriorityNode<K, V>(k, v);
                heap.Add(node);
                // The new node starts at the last leaf and only needs to climb. With 4 nodes
                // already present it is added at index 4 and first compared with its parent at
                // (4-1)/2 = 1.
                this.SiftUp(heap, heap.Count - 1);
            }
        }

        /// <summary>
        /// Used when a PriorityNode object is already constructed and the <code>IComparable</code> Key is supplied as the first parameter.
        /// </summary>
        /// <param name="node">An object of type PriorityNode containing the Key as well as the typed value</param>
        public void Enqueue(PriorityNode<K, V> node)
        {
            lock (dataMutex)            //Only one thread may access this section of code at a time.
            {
                this.heap.Add(node);
                this.SiftUp(heap, heap.Count - 1);
            }
        }

        /// <summary>
        /// Used to retrieve and remove the node at the top of the heap. If the queue is empty, null is returned.<p/>
        /// Also, note that in circumstances of retrieving the node with the highest priority when a structure of same-Key-value nodes exists, then
        /// a typical member of the priority structure at the top of the structure will be returned in no particular order.  Only member
        /// with the precise same Key value will be at the top of the structure, and there is no method for preserving external requirements for 
        /// sequential ordering of these nodes at the queue level. If there is a requirement for punctual orderling, then the cumulative Key-value priority
        /// paradigm (and comparatorclass) will need to be re-thought and/or the ability to retain a sequential date/time logging at the queue level must be incorporated.
        /// </summary>
        /// <returns>Returns the PriorityNode containing the Key and value, or null if the queue is empty.</returns>
        public PriorityNode<K, V> Dequeue()
        {
            lock (dataMutex)            //Only one thread may access this section of code at a time.
            {
                if (heap.Count == 0)
                {
                    // An empty queue yields null rather than throwing, so callers must check the
                    // result.
                    return null;
                }
                else
                {
                    // The root is captured before HeapRemove overwrites index 0 with the last
                    // node.
                    PriorityNode<K, V> top = heap[0];
                    HeapRemove();
                    return top;
                }
            }
        }

        /// <summary>
        /// Used to retrieve the node at the top of the heap without removing it. If the queue is empty, null is returned.<p/>
        /// Also, note that in circumstances of retrieving the node with the highest priority when a structure of same-Key-value nodes exists, then
        /// a typical member of the priority structure at the top of the structure will be returned in no particular order.  Only member
        /// with the precise same Key value will be at the top of the structure, and there is no method for preserving external requirements for 
        /// sequential ordering of these nodes at the queue level. If there is a requirement for punctual orderling, then the cumulative Key-value priority
        /// paradigm (and comparatorclass) will need to be re-thought and/or the ability to retain a sequential date/time logging at the queue level must be incorporated.
        /// </summary>
        /// <returns>Returns the PriorityNode containing the Key and value, or null if the queue is empty.</returns>
        public PriorityNode<K, V> Peek()
        {
            lock (dataMutex)            //Only one thread may access this section of code at a time.
            {
                if (heap.Count == 0)
                {
                    return null;
                }
                else
                {
                    // The node itself is returned, not a copy. Changing its Key from outside
                    // bypasses the heap order unless ChangePriority or RebuildQueue is called
                    // afterwards.
                    return heap[0];
                }
            }
        }

        /// <summary>
        /// Allows the priority of a node within the queue to be modified subsequent to its having been entered into the queue.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="newPriority"></param>
        public bool ChangePriority(PriorityNode<K, V> node, K newPriority)
        {
            lock (dataMutex)            //Only one thread may access this section of code at a time.
            {
                for (int i = 0; i < heap.Count; ++i)
                {
                    PriorityNode<K, V> curNode = this.heap[i];
                    // Matching is by reference, not by Key. A node that is equal but was never
                    // enqueued is not found, and false is returned.
                    if (curNode == node)
                    {
                        K oldPriority = curNode.Key;
                        // The old key is kept so AdjustPosition can tell which way the node has to
                        // move.
                        curNode.Key = newPriority;
                        this.AdjustPosition(i, oldPriority);
                        return true;
                    }
                }
            }
            // Reached only when the node is not in the heap. The queue is left unchanged.
            return false;
        }

        /// <summary>
        /// Used to relocate the priority of a Node instance within the queue structure. This method is required only
        /// after a priority assigned to a node within the queue has been modified.  The method corrects the structure of the queue, ensuring
        /// that the contained priority is referenced appropriately by the heap tree structure.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="oldPriority"></param>
        private void AdjustPosition(int index, K oldPriority)
        {
            // If the key is unchanged, no move is needed.
            int nodeResult = heap[index].Key.CompareTo(oldPriority);
            if (nodeResult == 0)
                return;
            // The XOR folds both heap kinds into one test. In a min-heap (false) a smaller key
            // sifts up. In a max-heap (true) a larger key sifts up. Every other case sifts down.
            if ((nodeResult < 0) ^ (this.DescendingKeyOrder))
                this.SiftUp(heap, index);       // DescendingKeyOrder==true --> MaxHeap
            else
                this.SiftDown(heap, index);
        }

        #endregion

        #region Thread-Protected Processing Methods and Delegates

        public delegate bool DeleteNodeDelegate(PriorityNode<K, V> node);
        public delegate void ProcessNodeDelegate(PriorityNode<K, V> node);
        public delegate void RebuildQueueDelegate();

        public void ProcessQueue(ProcessNodeDelegate del)
        {
            lock (dataMutex)            //Only one thread may access this section of code at a time.
            {
                foreach (PriorityNode<K, V> node in this.heap)
                {
                    // The delegate may change keys in place, so the whole heap is rebuilt
                    // afterwards rather than adjusting single nodes. The delegate must not add or
                    // remove nodes while the list is being enumerated.
                    del(node);
                }
                Heapify(heap); //Heapify to reprioritize data elements within the heap
            }
        }

        public int RemoveNodes(DeleteNodeDelegate pred)
        {
            int count = 0;
            // Kept nodes go into a fresh list that replaces the heap only after it has been
            // heapified under the lock. Readers never see a half-filtered heap.
            List<PriorityNode<K, V>> newHeap = new List<PriorityNode<K, V>>();
            lock (dataMutex)            //Only one thread may access this section of code at a time.
            {
                foreach (PriorityNode<K, V> node in heap)
                {
                    if (pred(node))
                    {
                        ++count;
                    }
                    else
                    {
                        newHeap.Add(node);
                    }
                }
                // Removing arbitrary nodes breaks the parent/child order, so the surviving list is
                // rebuilt as a whole.
                Heapify(newHeap);
                heap = newHeap;
            }
            return count;
        }

        public void ProcessQueue(RebuildQueueDelegate del)
        {
            lock (dataMutex)            //Only one thread may access this section of code at a time.
            {
                // The delegate runs inside the lock and may change node keys in any way. Heapify
                // then restores the order.
                del();
                Heapify(heap); //Heapify to reprioritize data elements within the heap
            }
        }

        /// <summary>
        /// Used to refresh the queue after a significant alteration of the priority of the nodes within the queue, or for other reasons.
        /// The queue is first locked by the executing thread to ensure data integrity during the processing by the method, then
        /// the data structure is refreshed by executing the Heapify method.  Finally, the lock is reliquished.
        /// </summary>
        public void RebuildQueue()
        {
            lock (dataMutex)        //Only one thread may access this section of code at a time.
            {
                Heapify(heap); //Heapify to reprioritize data elements within the heap
            }
        }

        /// <summary>
        /// Used to remove all contents of the queue.  It locks the queue mutex to ensure that no data within the queue is accessed
        /// while the clearing procedure is being processed.
        /// </summary>
        public void Clear()
        {
            lock (dataMutex)        //Only one thread may access this section of code at a time.
            {
                heap.Clear();
            }
        }
        #endregion

        /// <summary>
        /// Override the ToString() to provide all data in the queue, locking the data to provide thread protection.  The nodes are listed
        /// in heap order, each with the index of its parent node.
        /// </summary>
        /// <returns>Returns a formatted string of the contents in the queue</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            lock (dataMutex)        //Only one thread may access this section of code at a time.
            {
                sb.AppendLine("PriorityQueue Count = " + this.heap.Count + ", DescendingKeyOrder = " + this.DescendingKeyOrder);
                sb.AppendLine("Contents:");
                for (int i = 0; i < heap.Count; ++i)
                {
                    // For the root, (0-1)/2 is 0 in C# integer division, so node 0 lists itself as
                    // its own parent.
                    int p = (i - 1) / 2;
                    sb.AppendLine(String.Format("node {0}  parent={1}  Key={2}  Value={3}", i, p, heap[i].Key, heap[i].Value));
                }
            }
            return sb.ToString();
        }
        #endregion
        #region Internal Heap Management Methods


        /// <summary>
        /// Used to reorganize the contents of the supplied heap list after
        /// an addition, removal, altered prioritization, or other for the purpose of internal queue maintenance.
        /// </summary>
        /// <param name="pHeap"></param>
        private void Heapify(List<PriorityNode<K, V>> pHeap)
        {
            // (Count-2)/2 is the last node that has a child. For 10 nodes that is index 4, whose
            // child is index 9. Leaves need no sift. For 0 or 1 nodes the start index is 0 or -1,
            // so at most the root is sifted and nothing moves.
            for (int i = (pHeap.Count - 2) / 2; i >= 0; --i)
            {
                this.SiftDown(pHeap, i);
            }
        }

        /// <summary>
        /// Used to remove the contents of the queue at the top-most priority for retrieval and return to the client when <code>Dequeue</code> is invoked.
        /// </summary>
        private void HeapRemove()
        {
            int iFinal = heap.Count - 1;
            // The last leaf fills the root slot before the tail is removed, so the list stays
            // compact. When only one node remains, it is copied onto itself and then removed,
            // leaving the list empty.
            heap[0] = heap[iFinal];
            heap.RemoveAt(iFinal);
            // On an empty list the left child is beyond the sentry, so SiftDown returns at once.
            this.SiftDown(heap, 0);
        }

        /// <summary>
        /// Used to move a node upward through the tree toward the root while its priority is higher than that of its parent.
        /// Depending upon the prioritization order specified by the DescendingKeyOrder selection, the tree will either be structured for a minimum priority (False)
        /// or a maximum priority (True).
        /// </summary>
        /// <param name="pHeap"></param>
        /// <param name="index"></param>
        private void SiftUp(List<PriorityNode<K, V>> pHeap, int index)
        {
            int node = index;                // child index
            int parent = (index - 1) / 2;    // parent index

            while (node > 0)
            {
                // A child swaps only when it strictly outranks its parent, depending on
                // GetHigherPriority. Equal keys stop the climb, so insertion order among ties is
                // not kept.
                if (this.GetHigherPriority(pHeap, parent, node) == node)
                {
                    this.Swap(pHeap, parent, node);
                    node = parent;
                    parent = (node - 1) / 2;
                }
                else return;
            }
        }

        /// <summary>
        /// Used to reorganize the data structure by moving node contents downward through the tree and away from the root, or as the priority decreases.
        /// Depending upon the prioritization order specified by the DescendingKeyOrder selection, the tree will either be structured for a minimum priority (False)
        /// or a maximum priority (True).
        /// </summary>
        /// <param name="pHeap"></param>
        /// <param name="index"></param>
        private void SiftDown(List<PriorityNode<K, V>> pHeap, int index)
        {
            int iParent = index;            // parent index
            int iChildLeft = iParent * 2 + 1;    // left child index
            int iChildRight = iChildLeft + 1;    // right child index
            int iHeapSentry = pHeap.Count - 1;

            // The loop stops once the node has no children. The sentry is fixed on entry because
            // sifting never changes the count.
            while (iChildLeft <= iHeapSentry)
            {
                // A left child at the very last index means there is no right child, and after one
                // possible swap the node is a leaf.
                if (iChildLeft == iHeapSentry)
                {
                    //only one child at the end of the heap
                    if (this.GetHigherPriority(pHeap, iParent, iChildLeft) == iChildLeft)
                        this.Swap(pHeap, iParent, iChildLeft);
                    return;
                }
                else if ((this.GetHigherPriority(pHeap, iParent, iChildLeft) == iChildLeft)
                    || (this.GetHigherPriority(pHeap, iParent, iChildRight) == iChildRight))
                {
                    // The parent swaps with the higher-priority child, so the child moved up
                    // outranks its new sibling as well.
                    int higherPriority = this.GetHigherPriority(pHeap, iChildLeft, iChildRight);
                    this.Swap(pHeap, iParent, higherPriority);
                    iParent = higherPriority;
                    iChildLeft = iParent * 2 + 1;
                    iChildRight = iChildLeft + 1;
                }
                else return;
            }
        }

        /// <summary>
        /// This method is used internally when the method SiftUp and/or SiftDown invokes the Swap method from within the PriorityQueue internal class call.
        /// No parameter duplication or safe-checking is provided.
        /// </summary>
        /// <param name="pHeap"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        private void Swap(List<PriorityNode<K, V>> pHeap, int x, int y)
        {
            PriorityNode<K, V> temp = pHeap[x];
            pHeap[x] = pHeap[y];
            pHeap[y] = temp;
        }

        /// <summary>
        /// Returns the index of the node that the queue serves first: the smaller key in a min-heap,
        /// the larger key in a max-heap. On a tie x is returned.
        /// </summary>
        /// <param name="pHeap"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        private int GetHigherPriority(List<PriorityNode<K, V>> pHeap, int x, int y)
        {
            int result = pHeap[y].Key.CompareTo(pHeap[x].Key);
            if (result == 0)
                return x;
            return ((result < 0) ^ this.DescendingKeyOrder) ? y : x;
        }
        #endregion
    }
}
