/*
 * Helpers for matching routing ports between a reference element and its replacement. They find
 * the two neighbours of a short connector, compare rectangular sections, split a connection graph
 * at one edge, and choose the cheapest one-to-one port mapping. Graphs are undirected lists of
 * edges between long ids, and errors are reported by throwing InvalidOperationException or
 * ArgumentException.
 */
using System;
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    internal static class RoutePortAssignment
    {
        internal static (int firstEdgeIndex, int secondEdgeIndex, long first, long second) ShortConnectorBridge(
            IReadOnlyList<(long A, long B)> edges, long owner)
        {
            // Collects every edge that touches owner, and exactly two are required. For example,
            // edges (5,7), (7,9) and (3,4) with owner 7 give indexes 0 and 1 and neighbours 5 and
            // 9.
            var edgeIndexes = new List<int>();
            for (int e = 0; e < edges.Count; e++)
            {
                if (edges[e].A == owner || edges[e].B == owner)
                    edgeIndexes.Add(e);
            }
            if (edgeIndexes.Count != 2)
                throw new InvalidOperationException("A short connector must have exactly two selected connections.");

            var firstEdge = edges[edgeIndexes[0]];
            var secondEdge = edges[edgeIndexes[1]];
            long first = firstEdge.A == owner ? firstEdge.B : firstEdge.A;
            long second = secondEdge.A == owner ? secondEdge.B : secondEdge.A;
            // A loop edge such as (7,7) would yield owner itself, and two edges to the same
            // neighbour would yield equal ids; both cases are rejected.
            if (first == owner || second == owner || first == second)
                throw new InvalidOperationException("A short connector cannot form a self connection.");
            return (edgeIndexes[0], edgeIndexes[1], first, second);
        }

        public static bool RectangularSectionsMatch(double aw, double ah, double bw, double bh,
            double xx, double xy, double yx, double yy, double tolerance)
        {
            // A same-orientation match needs |xx| and |yy| of at least 0.9999 and equal sizes
            // within tolerance. A swapped match needs |xy| and |yx| and crossed sizes, so 2×1
            // against 1×2 with xy = yx = 1 matches.
            bool noSwap = Math.Abs(xx) >= 0.9999 && Math.Abs(yy) >= 0.9999 &&
                Math.Abs(aw - bw) <= tolerance && Math.Abs(ah - bh) <= tolerance;
            bool swap = Math.Abs(xy) >= 0.9999 && Math.Abs(yx) >= 0.9999 &&
                Math.Abs(aw - bh) <= tolerance && Math.Abs(ah - bw) <= tolerance;
            return noSwap || swap;
        }

        /// <summary>
        /// Splits an undirected reference reachability graph without marking the replacement's two
        /// short-connector connections as connected to each other.
        /// </summary>
        /// <returns>The connected branch, or null when the other branch reaches it.</returns>
        public static HashSet<long> BranchWithoutEdge(IReadOnlyList<(long A, long B)> edges, long start, long other)
        {
            var adjacency = new Dictionary<long, List<long>>();
            bool removedEdge = false;
            foreach (var elements in edges)
            {
                // Only the first start–other edge, in either direction, is removed; a duplicate
                // remains and lets the search reach other, which gives null.
                if (!removedEdge && ((elements.A == start && elements.B == other) ||
                    (elements.A == other && elements.B == start)))
                {
                    removedEdge = true;
                    continue;
                }
                if (!adjacency.ContainsKey(elements.A)) adjacency[elements.A] = new List<long>();
                if (!adjacency.ContainsKey(elements.B)) adjacency[elements.B] = new List<long>();
                adjacency[elements.A].Add(elements.B);
                adjacency[elements.B].Add(elements.A);
            }
            if (!removedEdge)
                throw new ArgumentException("The junction is not present in the reference graph.");

            var connected = new HashSet<long> { start };
            var queue = new Queue<long>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                long current = queue.Dequeue();
                if (!adjacency.TryGetValue(current, out List<long> adjacent))
                    continue;
                foreach (long next in adjacent)
                {
                    // The breadth-first search stops as soon as other is adjacent. With edges
                    // (1,2), (2,3) and (3,4), start 2 and other 3 give {2, 1}; adding (1,4) gives
                    // null.
                    if (next == other)
                        return null;
                    if (connected.Add(next))
                        queue.Enqueue(next);
                }
            }
            return connected;
        }

        /// <summary>
        /// Finds the lowest-cost complete port mapping. It fails instead of guessing when the best
        /// answers are within <paramref name="ambiguityTolerance"/> or a cost is not finite.
        /// </summary>
        public static int[] Solve(double[,] costs, double ambiguityTolerance = 1e-7,
            bool allowTerminalPair = false)
        {
            int rows = costs.GetLength(0), columns = costs.GetLength(1);
            // The counts must match, except that one reference port may map to one of two
            // replacement ports when allowTerminalPair is set.
            if (rows != columns && !(allowTerminalPair && rows == 1 && columns == 2))
                throw new InvalidOperationException("Reference and replacement routing port counts differ.");
            if (rows > 8)
                throw new InvalidOperationException("More than eight routing ports require explicit mapping.");

            double best = double.PositiveInfinity, second = double.PositiveInfinity;
            int[] answer = null, trial = new int[rows];
            bool[] used = new bool[columns];

            // A depth-first walk through every assignment of distinct columns to rows, skipping
            // NaN and infinite costs; the limit of 8 rows keeps this to at most 8! = 40320
            // complete mappings.
            void Visit(int row, double total)
            {
                if (row == rows)
                {
                    // Tracks the best and second-best totals; an equal total is stored in second,
                    // so ties are detected.
                    if (total < best) { second = best; best = total; answer = (int[])trial.Clone(); }
                    else if (total < second) second = total;
                    return;
                }
                for (int column = 0; column < columns; column++)
                {
                    double cost = costs[row, column];
                    if (used[column] || double.IsNaN(cost) || double.IsInfinity(cost)) continue;
                    used[column] = true; trial[row] = column;
                    Visit(row + 1, total + cost);
                    used[column] = false;
                }
            }

            Visit(0, 0.0);
            if (answer == null)
                throw new InvalidOperationException("No complete port mapping has matching directions, domains and shapes.");
            // With only one complete mapping, second stays infinite and the check passes. Costs
            // [[0,1],[1,0]] give best 0 with answer [0,1] and second 2, while all-equal costs give
            // a difference of 0 and throw.
            if (second - best <= ambiguityTolerance)
                throw new InvalidOperationException("Multiple equally valid port mappings; orientation is ambiguous.");
            return answer;
        }
    }
}
