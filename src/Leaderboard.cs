/*
 * Keeps users' accumulated ratings in two structures that share the same Node objects. One is a
 * list sorted by user ID for binary-search lookup; the other is a doubly linked list ordered by
 * rating, with the lowest at First and the highest at Last. Adding rating finds or creates the
 * node, raises its rating, then moves only that node to its new place in the linked list.
 * Enumeration walks the linked list from Last backwards, so users come out highest rating first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class Leaderboard : IEnumerable<Leaderboard.Node>
{
    #region Node

    public class Node
    {
        public long UserID { get; private set; }
        /// <summary>
        /// Changed directly by Leaderboard.AddRatting; the node's linked-list position is correct
        /// again only after SortWhere runs.
        /// </summary>
        public int ratting;

        public Node(long userid)
        {
            UserID = userid;
        }

        public override string ToString()
        {
            return UserID + "-" + ratting;
        }
    }
    #endregion
    #region LinkedList

    private class LinkedList : IEnumerable<Leaderboard.Node>
    {
        #region Node

        public class Node
        {
            public Node previous;
            public Leaderboard.Node value;
            public Node next;

            public Node(Leaderboard.Node value, Node previous, Node next)
            {
                this.value = value;
                this.previous = previous;
                this.next = next;
            }

            public override string ToString()
            {
                return value?.ToString();
            }
        }
        #endregion
        #region Enumerator

        /// <summary>
        /// Starts at the Last node and follows previous links, so it yields values from highest to
        /// lowest rating. The first MoveNext lands on Last, and on an empty list it returns false
        /// at once.
        /// </summary>
        private class Enumerator : IEnumerator<Leaderboard.Node>
        {
            private Node _last;
            private Node _current;
            private bool atBegin;

            public Enumerator(Node last)
            {
                _last = last;
                _current = null;
                atBegin = true;
            }

            public void Reset()
            {
                atBegin = true;
                _current = null;
            }

            public void Dispose() { }

            public bool MoveNext()
            {
                if (atBegin)
                {
                    atBegin = false;
                    _current = _last;
                }
                else
                {
                    _current = _current.previous;
                }

                return _current != null;
            }

            public Leaderboard.Node Current { get { return _current.value; } }

            object IEnumerator.Current { get { return Current; } }
        }
        #endregion

        public Node First { get; private set; }
        public Node Last { get; private set; }

        public int Count { get; private set; }

        /// <summary>
        /// Appends at the Last end, which the enumerator yields first; the caller then uses
        /// SortWhere to move the node into place.
        /// </summary>
        public Node Add(Leaderboard.Node value)
        {
            Count++;

            if (First == null)
            {
                return (First = Last = new Node(value, null, null));
            }

            Node node = new Node(value, Last, null);
            Last.next = node;
            Last = node;

            return node;
        }

        /// <summary>
        /// Assumes every other node is already in ascending rating order. It moves the given user's
        /// node to just before the first other node whose rating is at least as high, so among
        /// equal ratings the moved node comes out later in enumeration.
        /// </summary>
        public void SortWhere(long userid)
        {
            if (Count < 2) return;

            Node node = FindByUserID(userid);
            if (node == null) return;

            Node currNode = First;
            while (currNode != null)
            {
                if (currNode != node && currNode.value.ratting >= node.value.ratting)
                    break;

                currNode = currNode.next;
            }
            // currNode becomes the node to insert after, or null to insert at the head. For
            // example, with ratings First→Last of A 5, B 10 and C 20, and A raised to 20, the scan
            // stops at C, currNode is B, and the list becomes B, A, C.
            currNode = currNode != null ? currNode.previous : Last;

            // If the node already sits right after its target, it is in place and nothing is
            // relinked.
            if (node == currNode) return;

            // Cut node.
            if (node.previous != null)
                node.previous.next = node.next;
            else
                First = node.next;

            if (node.next != null)
                node.next.previous = node.previous;
            else
                Last = node.previous;

            // Insert node where.
            if (currNode == null)
            {
                node.next = First;
                First.previous = node;
                node.previous = null;

                First = node;

                if (node.next == null)
                {
                    Last = node;
                }
            }
            else
            {
                node.next = currNode.next;
                node.previous = currNode;
                currNode.next = node;

                if (node.next == null)
                {
                    Last = node;
                }
                else
                {
                    node.next.previous = node;
                }
            }
        }

        private Node FindByUserID(long userid)
        {
            Node curr = First;

            while (curr != null)
            {
                if (curr.value.UserID == userid)
                    return curr;

                curr = curr.next;
            }

            return null;
        }

        public void Clear()
        {
            First = Last = null;
            Count = 0;
        }

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(Last);
        }

        IEnumerator<Leaderboard.Node> IEnumerable<Leaderboard.Node>.GetEnumerator()
        {
            return new Enumerator(Last);
        }
    }
    #endregion

    List<Node> listSortedByUserIDs;
    LinkedList listSortedByRatting;

    public int Count
    {
        get { return listSortedByRatting.Count; }
    }

    public Leaderboard()
    {
        listSortedByUserIDs = new List<Node>();
        listSortedByRatting = new LinkedList();
    }

    /// <summary>
    /// Add new User with ratting.
    /// </summary>
    /// <param name="userid"></param>
    private Node Add(long userid)
    {
        Node node = new Node(userid);

        // The same node object goes into both lists, so a rating change is seen through each.
        listSortedByUserIDs.Insert(GetIndexForSortedAdding(userid), node);
        listSortedByRatting.Add(node);

        return node;
    }

    public void AddRatting(long userid, int value)
    {
        // A user not yet present is created with rating 0 before the value is added. Here value
        // may be any int, including a negative one.
        Node node = FindByUserID(userid) ?? Add(userid);

        node.ratting += value;

        listSortedByRatting.SortWhere(userid);
    }

    public int GetRatting(long userid)
    {
        // Unknown users read as 0.
        return FindByUserID(userid)?.ratting ?? 0;
    }

    public void Clear()
    {
        listSortedByUserIDs.Clear();
        listSortedByRatting.Clear();
    }

    private Node FindByUserID(long userid)
    {
        int l = 0, r = listSortedByUserIDs.Count - 1;
        while (l <= r)
        {
            int m = (l + r) / 2;

            if (userid == listSortedByUserIDs[m].UserID)
            {
                return listSortedByUserIDs[m];
            }
            else if (userid < listSortedByUserIDs[m].UserID)
            {
                r = m - 1;
            }
            else
            {
                l = m + 1;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the index that keeps listSortedByUserIDs in ascending ID order; Add reaches it only
    /// for IDs that FindByUserID did not find.
    /// </summary>
    private int GetIndexForSortedAdding(long userid)
    {
        int l = 0, r = listSortedByUserIDs.Count - 1;
        if (listSortedByUserIDs.Count < 1 || listSortedByUserIDs[0].UserID > userid)
            return 0;

        while (l <= r)
        {
            int m = (l + r) / 2;

            if (userid == listSortedByUserIDs[m].UserID)
            {
                return m;
            }
            else if (userid < listSortedByUserIDs[m].UserID)
            {
                r = m - 1;
            }
            else
            {
                l = m + 1;
            }
        }

        // After a failed search, l is r + 1 and r is at least 0, so this equals l, the insertion
        // point. For example, with IDs 3, 7, 9 and userid 8, the search ends with l 2 and r 1,
        // giving 2.
        return (l + r) / 2 + 1;
    }

    public IEnumerator<Node> GetEnumerator()
    {
        // The cast selects the LinkedList's generic enumerator; both paths return the same
        // highest-first Enumerator.
        return ((IEnumerable<Node>)listSortedByRatting).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return listSortedByRatting.GetEnumerator();
    }
}
