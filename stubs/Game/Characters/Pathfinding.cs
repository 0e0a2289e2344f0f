// Stand-in for the game's grid path-finder (Grid, Node, Heap, Pathfinding); not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wish
{
    public interface IHeapItem<T> : IComparable<T> { int HeapIndex { get; set; } }

    // Binary min-heap on CompareTo (higher priority first).
    public class Heap<T> where T : IHeapItem<T>
    {
        readonly T[] items;
        int count;
        public Heap(int maxHeapSize) { items = new T[maxHeapSize]; }
        public int Count => count;
        public void Add(T item) { item.HeapIndex = count; items[count] = item; SortUp(item); count++; }
        public T RemoveFirst()
        {
            T first = items[0];
            count--;
            items[0] = items[count];
            items[0].HeapIndex = 0;
            SortDown(items[0]);
            return first;
        }
        public void UpdateItem(T item) { SortUp(item); }
        public bool Contains(T item) => item.HeapIndex < count && Equals(items[item.HeapIndex], item);
        public void Clear() { count = 0; }
        void SortDown(T item)
        {
            while (true)
            {
                int left = item.HeapIndex * 2 + 1, right = left + 1, swap;
                if (left >= count) return;
                swap = right < count && items[left].CompareTo(items[right]) < 0 ? right : left;
                if (item.CompareTo(items[swap]) >= 0) return;
                Swap(item, items[swap]);
            }
        }
        void SortUp(T item)
        {
            while (item.HeapIndex > 0)
            {
                T parent = items[(item.HeapIndex - 1) / 2];
                if (item.CompareTo(parent) <= 0) return;
                Swap(item, parent);
            }
        }
        void Swap(T a, T b)
        {
            items[a.HeapIndex] = b; items[b.HeapIndex] = a;
            int i = a.HeapIndex; a.HeapIndex = b.HeapIndex; b.HeapIndex = i;
        }
    }

    public class Node : IHeapItem<Node>
    {
        public bool walkable;
        public Vector2 worldPosition;
        public int gridX, gridY;
        public int gCost, hCost;
        public Node parent;
        public int fCost => gCost + hCost;
        public int HeapIndex { get; set; }
        public Node(bool walkable, Vector2 worldPosition, int gridX, int gridY) { this.walkable = walkable; this.worldPosition = worldPosition; this.gridX = gridX; this.gridY = gridY; }
        public int CompareTo(Node other)
        {
            int c = fCost.CompareTo(other.fCost);
            if (c == 0) c = hCost.CompareTo(other.hCost);
            return -c;
        }
    }

    // Cells cover gridWorldSize around gridOffset; the y axis is stretched by sqrt(2) (the game's view).
    public class Grid : MonoBehaviour
    {
        public Vector2Int gridWorldSize;
        public Vector2Int gridOffset;
        public float nodeRadius = 0.25f;
        private Node[,] grid;
        private int gridSizeX, gridSizeY;
        private float nodeDiameter;

        void Awake() { nodeDiameter = nodeRadius * 2f; }

        public Node NodeFromWorldPoint(Vector2 worldPosition)
        {
            if (grid == null || gridSizeX <= 0 || gridSizeY <= 0 || gridWorldSize.x <= 0 || gridWorldSize.y <= 0) return null;
            float px = (worldPosition.x - gridOffset.x + gridWorldSize.x / 2f + nodeRadius) / gridWorldSize.x;
            float py = (worldPosition.y / Mathf.Sqrt(2) - gridOffset.y + gridWorldSize.y / 2f + nodeRadius) / gridWorldSize.y;
            int x = Mathf.Clamp(Mathf.RoundToInt(px * (gridSizeX - 1)), 0, gridSizeX - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(py * (gridSizeY - 1)), 0, gridSizeY - 1);
            return grid[x, y];
        }

        public List<Node> GetNeighbours(Node node, int range = 1)
        {
            List<Node> result = new List<Node>();
            if (grid == null || node == null) return result;
            for (int dx = -range; dx <= range; dx++)
                for (int dy = -range; dy <= range; dy++)
                {
                    if (dx == 0 && dy == 0) continue;
                    int x = node.gridX + dx, y = node.gridY + dy;
                    if (x >= 0 && y >= 0 && x < gridSizeX && y < gridSizeY && grid[x, y] != null) result.Add(grid[x, y]);
                }
            return result;
        }

        public int MaxSize => gridSizeX * gridSizeY;
    }

    // A* over the grid's walkable nodes.
    public class Pathfinding : MonoBehaviour
    {
        public Grid grid;
        private Heap<Node> openSet;
        private HashSet<Node> closedSet;

        private Vector2[] FindPath(Vector2 startPos, Vector2 targetPos)
        {
            if (grid == null) return Array.Empty<Vector2>();
            Node start = grid.NodeFromWorldPoint(startPos), target = grid.NodeFromWorldPoint(targetPos);
            if (start == null || target == null || !start.walkable || !target.walkable) return Array.Empty<Vector2>();
            if (openSet == null || openSet.Count > 0) openSet = new Heap<Node>(Math.Max(1, grid.MaxSize));
            if (closedSet == null) closedSet = new HashSet<Node>();
            openSet.Clear(); closedSet.Clear();
            start.gCost = 0; start.hCost = Distance(start, target); start.parent = null;
            openSet.Add(start);
            HashSet<Node> opened = new HashSet<Node> { start };
            while (openSet.Count > 0)
            {
                Node current = openSet.RemoveFirst();
                opened.Remove(current);
                closedSet.Add(current);
                if (current == target) return Retrace(start, target);
                foreach (Node n in grid.GetNeighbours(current, 1))
                {
                    if (!n.walkable || closedSet.Contains(n)) continue;
                    int cost = current.gCost + Distance(current, n);
                    bool inOpen = opened.Contains(n);
                    if (inOpen && cost >= n.gCost) continue;
                    n.gCost = cost; n.hCost = Distance(n, target); n.parent = current;
                    if (inOpen) openSet.UpdateItem(n); else { openSet.Add(n); opened.Add(n); }
                }
            }
            return Array.Empty<Vector2>();
        }

        static Vector2[] Retrace(Node start, Node end)
        {
            List<Vector2> path = new List<Vector2>();
            for (Node n = end; n != start && n != null; n = n.parent) path.Add(n.worldPosition);
            path.Reverse();
            return path.ToArray();
        }

        static int Distance(Node a, Node b)
        {
            int dx = Math.Abs(a.gridX - b.gridX), dy = Math.Abs(a.gridY - b.gridY);
            return dx > dy ? 14 * dy + 10 * (dx - dy) : 14 * dx + 10 * (dy - dx);
        }
    }
}
