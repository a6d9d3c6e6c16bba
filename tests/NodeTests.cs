/*
 * Checks the node's counting, spike filter, reset, restart and fallbacks by feeding readings
 * through helpers that copy the engine's cycle: set an input, execute, clear WasSet. Each test
 * gets its own context over a memory store, because xUnit creates a new class instance per test,
 * so stored totals never leak between tests. A replacement store that always throws checks that
 * counting goes on without persistence.
 */
using System;
using evrelia.Logic.Bilanzzaehler;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;
using Xunit;

namespace Bilanzzaehler.Tests
{
    public class NodeTests
    {
        /// <summary>
        /// Kept as a field beside the context so tests can read the stored keys directly.
        /// </summary>
        private readonly MemoryPersistenceService _persistence = new MemoryPersistenceService();
        private readonly NodeContext _context;

        public NodeTests()
        {
            _context = new NodeContext(new TypeService(), _persistence);
        }

        // As the engine does: set an input, call Execute(), then clear the inputs' WasSet.
        private static void Set(Node node, Action<Node> setInput)
        {
            setInput(node);
            node.Execute();
            // Both inputs are cleared so the next execution sees only the one just set, as after a
            // real engine cycle.
            node.Stand.WasSet = false;
            node.ZaehlerZuruecksetzen.WasSet = false;
        }

        private static void Feed(Node node, params double[] readings)
        {
            foreach (double reading in readings)
            {
                Set(node, n => n.Stand.Value = reading);
            }
        }

        private static void AssertOutputs(Node node, double abnahme, double zunahme, double prozent, double wert)
        {
            // Comparing arrays shows all four values when one differs.
            Assert.Equal(new[] { abnahme, zunahme, prozent, wert },
                new[] { node.AbnahmeGesamt.Value, node.ZunahmeGesamt.Value, node.VerhaeltnisProzent.Value, node.WertBeruhigt.Value });
        }

        [Fact]
        public void Counting_AddsConvertedChangesBeyondTheHysteresisAgainstTheReference()
        {
            var node = new Node(_context);
            node.Umrechnungsfaktor.Value = 2;
            node.Hysterese.Value = 0.5;

            // With factor 2, the readings become 10 and 10.5.
            Feed(node, 5, 5.25);        // 10 to 10.5: a change equal to the hysteresis is not counted
            AssertOutputs(node, 0, 0, 0, 10);

            Feed(node, 5.3, 4.5);       // 10.6 counts 0.6 from the reference 10, then 9 counts 1.6
            // The ratio is AbnahmeGesamt over ZunahmeGesamt times 100, shown to one decimal: 1.6 /
            // 0.6 * 100 = 266.7.
            AssertOutputs(node, 1.6, 0.6, 266.7, 9);
        }

        [Fact]
        public void SpikeFilter_CountsAJumpOnlyOnTheThirdFreshStableReading()
        {
            var node = new Node(_context);
            node.MaxSprung.Value = 5;

            // A glitch that falls back to the reference, and an outlier far from the previous one,
            // start the confirmation over; an execution that did not set Stand confirms nothing.
            Feed(node, 10, 30, 10, 30, 31, 45, 46);
            Set(node, n => n.ZaehlerZuruecksetzen.Value = false);
            // Nothing is counted yet: 30 back to 10 restarts the count, and 45 after 31 starts it
            // over.
            AssertOutputs(node, 0, 0, 0, 10);

            Feed(node, 45.5);
            // 45, 46 and 45.5 lie within 5 of each other, so the third of them counts 45.5 - 10 =
            // 35.5 up.
            AssertOutputs(node, 0, 35.5, 0, 45.5);
        }

        [Fact]
        public void Reset_ZeroesOutputsDeletesStoredTotalsAndTakesStandAsReference()
        {
            var node = new Node(_context);
            Feed(node, 10, 12, 11);

            // Reset with Stand still 11: outputs drop to zero and 11 is stored as the new
            // reference.
            Set(node, n => n.ZaehlerZuruecksetzen.Value = true);
            AssertOutputs(node, 0, 0, 0, 11);
            Assert.Null(_persistence.GetValue(node, "AbnahmeGesamt"));
            Assert.Null(_persistence.GetValue(node, "ZunahmeGesamt"));
            Assert.Equal("11", _persistence.GetValue(node, "Referenz"));

            Feed(node, 13);
            // 13 counts 2 up from the reference 11 set by the reset, not from the earlier
            // readings.
            AssertOutputs(node, 0, 2, 0, 13);
        }

        [Fact]
        public void Restart_NewNodeOnTheSameContextGoesOnFromStoredTotalsAndReference()
        {
            // This node leaves totals 1 down and 2 up, with reference 11, in the shared store.
            Feed(new Node(_context), 10, 12, 11);

            var restarted = new Node(_context);
            Feed(restarted, 9);
            // 9 is 2 below the stored reference 11, so AbnahmeGesamt goes from 1 to 3, and 3 / 2 *
            // 100 = 150.
            AssertOutputs(restarted, 3, 2, 150, 9);
        }

        [Fact]
        public void MissingOrNaNReading_SetsNoReferenceAndCountsNothing()
        {
            var node = new Node(_context);
            Set(node, n => n.ZaehlerZuruecksetzen.Value = false);   // Stand has no value yet
            Feed(node, double.NaN);
            // Neither execution set a reference, so all outputs, WertBeruhigt included, stay 0.
            AssertOutputs(node, 0, 0, 0, 0);

            Feed(node, 10, 12);
            // 10 becomes the first reference and 12 counts 2 up.
            AssertOutputs(node, 0, 2, 0, 12);
        }

        [Fact]
        public void InvalidParameters_FallBackToFactorOneAndNoHysteresis()
        {
            var node = new Node(_context);
            node.Umrechnungsfaktor.Value = -2;
            node.Hysterese.Value = double.NaN;

            Feed(node, 10, 10.25);
            // With factor 1 and no hysteresis, 10 to 10.25 counts the whole 0.25.
            AssertOutputs(node, 0, 0.25, 0, 10.25);
        }

        /// <summary>
        /// Every store call throws CommunicationException, standing in for a store that cannot be
        /// reached.
        /// </summary>
        private class UnreachablePersistence : IPersistenceService
        {
            public string GetValue(LogicNodeBase node, string key) => throw new CommunicationException();
            public void SetValue(LogicNodeBase node, string key, string value) => throw new CommunicationException();
            public void DeleteValue(LogicNodeBase node, string key) => throw new CommunicationException();
        }

        [Fact]
        public void UnreachablePersistence_CountingAndResetGoOn()
        {
            var node = new Node(new NodeContext(new TypeService(), new UnreachablePersistence()));
            Feed(node, 10, 12);
            AssertOutputs(node, 0, 2, 0, 12);

            Set(node, n => n.ZaehlerZuruecksetzen.Value = true);
            // The reset still zeroes the totals even though the store cannot be written;
            // WertBeruhigt keeps the last reading, 12.
            AssertOutputs(node, 0, 0, 0, 12);
        }
    }
}
