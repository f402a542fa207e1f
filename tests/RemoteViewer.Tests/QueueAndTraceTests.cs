/*
 * Checks three helpers: natural-order string comparison, a priority queue of int keys and string
 * values, and the level and debug switches of Trace. Every queue node is built with Value equal to
 * Key.ToString(), so Drain can check that each value left the queue with its own key. Traced
 * redirects Console.Out and sets Trace's private static fields for one run, then puts them back so
 * other tests see the earlier settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HMI.Utils;
using Xunit;
using IntQueue = HMI.Utils.PriorityQueue<int, string>;
using IntNode = HMI.Utils.PriorityNode<int, string>;
using HmiTrace = HMI.Utils.Trace;

namespace RemoteViewer.Tests
{
    public class QueueAndTraceTests
    {
        #region NaturalSortComparer

        [Fact]
        public void PanelNamesSortByNumberValue()
        {
            // Digits compare by number value, so "Panel 9" sorts before "Panel 10".
            var names = new List<string> { "Panel 10", "Panel 9", "Alpha", "Panel 1" };
            names.Sort(new NaturalSortComparer<string>());
            Assert.Equal(new[] { "Alpha", "Panel 1", "Panel 9", "Panel 10" }, names);
        }

        /// <summary>
        /// "a9" sorts before "a10" by value. "Panel 2" and "Panel2" compare equal, and "Panel2"
        /// sorts after "Panel". Passing false reverses each sign; equal pairs stay at 0.
        /// </summary>
        [Theory]
        [InlineData("a9", "a10", -1)]
        [InlineData("b", "a", 1)]
        [InlineData("Panel 2", "Panel2", 0)]
        [InlineData("Panel2", "Panel", -1)]
        [InlineData("x", "x", 0)]
        public void CompareGivesTheSignAndDescendingFlipsIt(string x, string y, int sign)
        {
            IComparer<string> ascending = new NaturalSortComparer<string>();
            IComparer<string> descending = new NaturalSortComparer<string>(false);
            Assert.Equal(sign, Math.Sign(ascending.Compare(x, y)));
            Assert.Equal(-sign, Math.Sign(descending.Compare(x, y)));
        }

        #endregion

        #region PriorityQueue

        /// <summary>
        /// Peek and Dequeue must give the same node. The loop ends when Peek returns null, and a
        /// further Dequeue on the empty queue must also return null.
        /// </summary>
        private static List<int> Drain(IntQueue queue)
        {
            var keys = new List<int>();
            for (IntNode top = queue.Peek(); top != null; top = queue.Peek())
            {
                Assert.Same(top, queue.Dequeue());
                Assert.Equal(top.Key.ToString(), top.Value);
                keys.Add(top.Key);
            }
            Assert.Null(queue.Dequeue());
            return keys;
        }

        private static List<int> Sorted(IEnumerable<int> keys, bool descending)
        {
            return descending ? keys.OrderByDescending(k => k).ToList() : keys.OrderBy(k => k).ToList();
        }

        /// <summary>
        /// Optionally collects the nodes so a test can later change specific ones.
        /// </summary>
        private static IntQueue Filled(bool descending, IEnumerable<int> keys, List<IntNode> nodes = null)
        {
            var queue = new IntQueue(descending);
            foreach (int k in keys)
            {
                var node = new IntNode(k, k.ToString());
                nodes?.Add(node);
                queue.Enqueue(node);
            }
            return queue;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ManyKeysComeOutInPriorityOrder(bool descending)
        {
            // The fixed seed makes the run repeatable. 200 keys drawn from 0 to 49 are sure to
            // repeat, so ties are exercised.
            var random = new Random(7);
            int[] keys = Enumerable.Range(0, 200).Select(i => random.Next(50)).ToArray();
            var queue = new IntQueue(descending);
            foreach (int k in keys)
                queue.Enqueue(k, k.ToString());
            Assert.Equal(200, queue.Count);
            Assert.Equal(Sorted(keys, descending), Drain(queue));
            Assert.Equal(0, queue.Count);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ChangePriorityMovesANodeUpOrDown(bool descending)
        {
            var nodes = new List<IntNode>();
            // The keys are 10 to 150. The last node in priority order is moved to the top and the
            // first is moved to the bottom: in ascending order, 150 becomes -1000 and 10 becomes
            // 1000.
            IntQueue queue = Filled(descending, Enumerable.Range(1, 15).Select(i => i * 10), nodes);
            int first = descending ? 150 : 10;
            int last = descending ? 10 : 150;
            IntNode promoted = nodes.Single(n => n.Key == last);
            IntNode demoted = nodes.Single(n => n.Key == first);

            Assert.True(queue.ChangePriority(promoted, descending ? 1000 : -1000));
            Assert.Same(promoted, queue.Peek());
            Assert.True(queue.ChangePriority(demoted, descending ? -1000 : 1000));
            // A node that isn't in the queue is refused.
            Assert.False(queue.ChangePriority(new IntNode(70, "70"), 0));
            // Values are reset because the keys changed, and Drain checks each value against its
            // key.
            promoted.Value = promoted.Key.ToString();
            demoted.Value = demoted.Key.ToString();

            var expected = Sorted(nodes.Select(n => n.Key), descending);
            Assert.Equal(expected, Drain(queue));
            Assert.Equal(descending ? 1000 : -1000, expected.First());
            Assert.Equal(descending ? -1000 : 1000, expected.Last());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RemoveNodesDropsMatchesAndKeepsTheOrder(bool descending)
        {
            // Thirty keys are entered in reverse. The 15 even keys are removed, a predicate that
            // matches nothing removes 0, and the odd keys still come out in order.
            IntQueue queue = Filled(descending, Enumerable.Range(0, 30).Reverse());
            Assert.Equal(15, queue.RemoveNodes(n => n.Key % 2 == 0));
            Assert.Equal(0, queue.RemoveNodes(n => n.Key > 100));
            Assert.Equal(Sorted(Enumerable.Range(0, 30).Where(k => k % 2 == 1), descending), Drain(queue));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProcessQueueReordersAfterKeysChange(bool descending)
        {
            var nodes = new List<IntNode>();
            IntQueue queue = Filled(descending, Enumerable.Range(1, 20), nodes);

            // This overload changes every node: negating 1 to 20 makes -20 the top in ascending
            // order and -1 the top in descending order.
            queue.ProcessQueue((IntNode n) => { n.Key = -n.Key; n.Value = n.Key.ToString(); });
            Assert.Equal(descending ? -1 : -20, queue.Peek().Key);

            // Here the caller changes the nodes itself and the call restores the order. Multiples
            // of 3 are scaled, for example -3 to -300.
            queue.ProcessQueue(() =>
            {
                foreach (IntNode n in nodes.Where(n => n.Key % 3 == 0))
                {
                    n.Key = n.Key * 100;
                    n.Value = n.Key.ToString();
                }
            });
            Assert.Equal(Sorted(nodes.Select(n => n.Key), descending), Drain(queue));
        }

        #endregion

        #region Trace

        /// <summary>
        /// The private fields currLevel and debugEnabled are read by reflection and restored in
        /// finally, along with Console.Out. Newlines become spaces and the ends are trimmed, so "W
        /// E" stands for two lines.
        /// </summary>
        private static string Traced(int level, bool debug, Action calls)
        {
            FieldInfo levelField = typeof(HmiTrace).GetField("currLevel", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo debugField = typeof(HmiTrace).GetField("debugEnabled", BindingFlags.NonPublic | BindingFlags.Static);
            object savedLevel = levelField.GetValue(null), savedDebug = debugField.GetValue(null);
            TextWriter savedOut = Console.Out;
            var output = new StringWriter();
            try
            {
                Console.SetOut(output);
                HmiTrace.SetTraceLevel(level);
                HmiTrace.EnableDebug(debug);
                calls();
            }
            finally
            {
                Console.SetOut(savedOut);
                levelField.SetValue(null, savedLevel);
                debugField.SetValue(null, savedDebug);
            }
            return output.ToString().Replace(Environment.NewLine, " ").Trim();
        }

        /// <summary>
        /// Each level adds one severity, starting with errors at 1. The *If calls with false print
        /// nothing, and Debug prints nothing while debug is off.
        /// </summary>
        [Theory]
        [InlineData(0, "")]
        [InlineData(1, "E")]
        [InlineData(2, "W E")]
        [InlineData(3, "I W E")]
        public void TraceLevelsAreCumulative(int level, string expected)
        {
            Assert.Equal(expected, Traced(level, false, () =>
            {
                HmiTrace.Info("I");
                HmiTrace.Warning("W");
                HmiTrace.Error("E");
                HmiTrace.InfoIf("i", false);
                HmiTrace.WarningIf("w", false);
                HmiTrace.ErrorIf("e", false);
                HmiTrace.Debug("D");
            }));
        }

        [Fact]
        public void DebugFollowsItsFlagNotTheLevel()
        {
            Action calls = () =>
            {
                HmiTrace.Debug("D");
                HmiTrace.DebugIf("d", false);
                HmiTrace.DebugIf("x", true);
                HmiTrace.ErrorIf("E", true);
            };
            // With debug on at level Off, only the two unconditional debug messages are printed.
            // With debug off at ErrorLevel, only the error is printed.
            Assert.Equal("D x", Traced(HmiTrace.Off, true, calls));
            Assert.Equal("E", Traced(HmiTrace.ErrorLevel, false, calls));
        }

        #endregion
    }
}
