/*
 * Keeps two running totals from a numeric meter reading: how far it has fallen and how far it has
 * risen, each measured against a moving reference point. The first Execute call restores the
 * totals and the reference from persistence. Each later call either handles a reset, ignores an
 * invalid reading, or scales the reading and compares it with the reference. A spike filter and a
 * hysteresis threshold decide whether the difference is added to a total and the reference is
 * moved. Outputs are written through a small change tolerance, and state is stored as
 * invariant-culture strings so it survives restarts.
 */
using System;
using System.Globalization;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;
using LogicModule.Nodes.Helpers;

namespace evrelia.Logic.Bilanzzaehler
{
    public class Node : LogicNodeBase
    {
        #region Logic node boilerplate code, like Constructor with Dependency Injection, Execute()-function...

        private readonly ITypeService _typeService;
        private readonly IPersistenceService _persistence;

        public Node(INodeContext context)
            : base(context)
        {
            _typeService = context.GetService<ITypeService>();
            _persistence = context.GetService<IPersistenceService>();

            // Input
            Stand = _typeService.CreateDouble("NUMBER", "Stand", null);
            ZaehlerZuruecksetzen = _typeService.CreateBool("BOOL", "Zähler zurücksetzen", false);

            // Parameter
            Umrechnungsfaktor = _typeService.CreateDouble("NUMBER", "Umrechnungsfaktor", 1.0);
            Hysterese = _typeService.CreateDouble("NUMBER", "Hysterese", 0.0);
            // A value of 0 switches the spike filter off. GetMaxSprung also maps NaN and negative
            // values to 0.
            MaxSprung = _typeService.CreateDouble("NUMBER", "Max. Sprung (0 = aus)", 0.0);

            // Output
            AbnahmeGesamt = _typeService.CreateDouble("NUMBER", "Abnahme gesamt", 0.0);
            ZunahmeGesamt = _typeService.CreateDouble("NUMBER", "Zunahme gesamt", 0.0);
            VerhaeltnisProzent = _typeService.CreateDouble("NUMBER", "Verhältnis Abnahme/Zunahme (%)", 0.0);
            // Shows the current reference, not the raw reading. It therefore only moves when a
            // change passes hysteresis or on a reset.
            WertBeruhigt = _typeService.CreateDouble("NUMBER", "Wert beruhigt", 0.0);
        }

        #endregion

        #region Input properties

        [Input(DisplayOrder = 1, IsInput = true)]
        public DoubleValueObject Stand { get; private set; }

        [Input(DisplayOrder = 2, IsInput = false, IsDefaultShown = false)]
        public BoolValueObject ZaehlerZuruecksetzen { get; private set; }

        #endregion

        #region Parameter properties

        [Parameter(DisplayOrder = 3, IsDefaultShown = false)]
        public DoubleValueObject Umrechnungsfaktor { get; private set; }

        [Parameter(DisplayOrder = 4, IsDefaultShown = false)]
        public DoubleValueObject Hysterese { get; private set; }

        [Parameter(DisplayOrder = 5, IsDefaultShown = false)]
        public DoubleValueObject MaxSprung { get; private set; }

        #endregion

        #region Output properties

        [Output(DisplayOrder = 1)] public DoubleValueObject AbnahmeGesamt { get; private set; }

        [Output(DisplayOrder = 2)] public DoubleValueObject ZunahmeGesamt { get; private set; }

        [Output(DisplayOrder = 3)] public DoubleValueObject VerhaeltnisProzent { get; private set; }

        [Output(DisplayOrder = 4)] public DoubleValueObject WertBeruhigt { get; private set; }

        #endregion

        #region State (persistences keys)

        private double _totalAbnahme = 0.0;
        private double _totalZunahme = 0.0;
        /// <summary>
        /// Scaled value that every delta is measured from. _referenzSet tells a real reference of 0
        /// apart from "no reference yet".
        /// </summary>
        private double _referenz = 0.0;
        private bool _referenzSet = false;
        /// <summary>
        /// Makes LoadState run once, inside the first Execute call rather than in the constructor.
        /// </summary>
        private bool _firstExecute = true;

        // Spike-Filter: Abweichung vom aktuellen Bezugswert muss mindestens bestaetigt werden.
        // 3 Zyklen erlauben echte hohe Lastspitzen, flackernde Glitches bleiben aber draussen.
        private const int SpikeResetSamples = 3;
        /// <summary>
        /// The spike counter and the last spike value are not persisted, so a confirmation in
        /// progress starts over after a restart.
        /// </summary>
        private int _consecutiveSpikeSamples = 0;
        private double _lastSpikeValue = 0.0;

        #endregion

        #region Execute() routine

        public override void Execute()
        {
            if (_firstExecute)
            {
                _firstExecute = false;
                LoadState();
            }

            // Reset needs both WasSet and a true value. It returns early because ResetCounters
            // already takes the current Stand as the new reference.
            if (ZaehlerZuruecksetzen.WasSet && ZaehlerZuruecksetzen.Value)
            {
                ResetCounters();
                return;
            }

            // A missing, NaN or infinite reading changes no state, but the outputs are still
            // refreshed.
            if (!Stand.HasValue || !IsStandValid(Stand.Value))
            {
                WriteOutputs();
                return;
            }

            // The reference is stored in scaled units. For example, Stand 1234.5 with factor 0.001
            // gives 1.2345.
            double standValue = Stand.Value * GetUmrechnungsfaktor();
            double hysteresisValue = GetHysterese();

            // Erstmaliger Lesezyklus: Referenzpunkt setzen, kein Delta
            if (!_referenzSet)
            {
                _referenz = standValue;
                _referenzSet = true;
                PersistValue("Referenz", _referenz);
                WriteOutputs();
                return;
            }

            double delta = standValue - _referenz;
            double maxSprung = GetMaxSprung();

            // Spike-Filter: grosser Sprung wird erst nach mehreren bestaetigten, stabilen Werten uebernommen
            if (maxSprung > 0 && Math.Abs(delta) > maxSprung)
            {
                // A jump larger than maxSprung is ignored unless Stand was set in this cycle and
                // the jump is confirmed. While it is unconfirmed, the reference and totals stay
                // unchanged and the spike counter is left as it is.
                if (!Stand.WasSet || !IsConfirmedSpike(standValue, maxSprung))
                {
                    WriteOutputs();
                    return;
                }
            }

            // Any reading within maxSprung, or an accepted spike, clears the counter. So a glitch
            // followed by a normal reading has to start confirmation again from 1.
            _consecutiveSpikeSamples = 0;

            // Example: reference 100 and hysteresis 0.5. A reading of 99.7 (delta -0.3) changes
            // nothing and the reference stays 100. A reading of 99.4 (delta -0.6) adds 0.6 to
            // Abnahme and moves the reference to 99.4, so small drifts add up until they cross the
            // threshold. With a delta of 0, neither branch runs.
            if (delta < 0 && -delta > hysteresisValue)          // Abnahme
            {
                _totalAbnahme += -delta;
                _referenz = standValue;
                PersistValue("AbnahmeGesamt", _totalAbnahme);
                PersistValue("Referenz", _referenz);
            }
            else if (delta > 0 && delta > hysteresisValue)     // Zunahme
            {
                _totalZunahme += delta;
                _referenz = standValue;
                PersistValue("ZunahmeGesamt", _totalZunahme);
                PersistValue("Referenz", _referenz);
            }

            WriteOutputs();
        }

        // Bestaetigt, dass der neue Wert nach mehreren Zyklen stabil ist.
        // Echte grosse Bewegungen setzen sich fort, einmalige Glitches fallen wieder auf die vorherige Referenz zurueck.
        private bool IsConfirmedSpike(double standValue, double maxSprung)
        {
            // The sequence restarts at 1 when none is running or when this reading differs from
            // the previous spike reading by more than maxSprung. Example: reference 10, maxSprung
            // 5, readings 50, 51, 50.5 give counts 1, 2, 3. The third is accepted and 40.5 is
            // added to Zunahme.
            if (_consecutiveSpikeSamples <= 0 || Math.Abs(standValue - _lastSpikeValue) > maxSprung)
            {
                _consecutiveSpikeSamples = 1;
            }
            else
            {
                _consecutiveSpikeSamples++;
            }

            _lastSpikeValue = standValue;

            // The comparison is with SpikeResetSamples, which is 3, so a jump needs three mutually
            // close readings in a row.
            return _consecutiveSpikeSamples >= SpikeResetSamples;
        }
        #endregion

        #region Output helpers

        private void WriteOutputs()
        {
            SetIfChanged(AbnahmeGesamt, Math.Round(_totalAbnahme, 2));
            SetIfChanged(ZunahmeGesamt, Math.Round(_totalZunahme, 2));

            // Example: Abnahme 30 and Zunahme 120 give 25.0. While Zunahme is 0, the ratio is 0
            // instead of a division by zero.
            double ratio = _totalZunahme > 0 ? (_totalAbnahme / _totalZunahme) * 100.0 : 0.0;
            SetIfChanged(VerhaeltnisProzent, Math.Round(ratio, 1));

            // Until a reference exists, WertBeruhigt keeps whatever value it already had.
            if (_referenzSet)
            {
                SetIfChanged(WertBeruhigt, Math.Round(_referenz, 2));
            }
        }

        // Toleranz, damit minimale Float-Jitter keine neuen Ausgabewerte ausloesen.
        private static void SetIfChanged(DoubleValueObject output, double value)
        {
            // The values passed in are already rounded to 2 or 1 decimals. The 0.0001 tolerance
            // therefore mainly skips rewriting an unchanged value.
            if (!output.HasValue || Math.Abs(output.Value - value) > 0.0001)
            {
                output.Value = value;
            }
        }

        private static bool IsStandValid(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private double GetUmrechnungsfaktor()
        {
            double value = Umrechnungsfaktor.HasValue ? Umrechnungsfaktor.Value : 1.0;
            // Ungueltige Werte (NaN, Null oder negativ) sicher auf 1.0 fallen lassen
            if (double.IsNaN(value) || value <= 0) value = 1.0;
            return value;
        }

        private double GetHysterese()
        {
            double value = Hysterese.HasValue ? Hysterese.Value : 0.0;
            // Ungueltige Werte (NaN oder negativ) sicher auf 0 fallen lassen
            if (double.IsNaN(value) || value < 0) value = 0.0;
            return value;
        }

        private double GetMaxSprung()
        {
            double value = MaxSprung.HasValue ? MaxSprung.Value : 0.0;
            // Ungueltige Werte (NaN oder negativ) sicher auf 0 (=Filter aus) fallen lassen
            if (double.IsNaN(value) || value < 0) value = 0.0;
            return value;
        }

        #endregion

        #region Persistence

        private void LoadState()
        {
            _totalAbnahme = LoadDouble("AbnahmeGesamt");
            _totalZunahme = LoadDouble("ZunahmeGesamt");
            string referenzRaw = LoadString("Referenz");
            // Whether a reference exists depends on whether the stored string parses. An empty or
            // missing key leaves _referenzSet false, so the next valid reading becomes the
            // reference.
            _referenzSet = double.TryParse(referenzRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedReferenz);
            _referenz = _referenzSet ? parsedReferenz : 0.0;
        }

        private void ResetPersistedState()
        {
            DeletePersistedValue("AbnahmeGesamt");
            DeletePersistedValue("ZunahmeGesamt");
            DeletePersistedValue("Referenz");
        }

        /// <summary>
        /// Clears the persisted keys, totals and spike counter, then uses the current valid reading
        /// as the new reference. Outputs are assigned directly, bypassing SetIfChanged.
        /// </summary>
        private void ResetCounters()
        {
            // Grenzpunkt zuruecksetzen, damit kein falscher Abnahme-/Zunahme-Wert entsteht
            ResetPersistedState();

            _totalAbnahme = 0.0;
            _totalZunahme = 0.0;
            _referenzSet = false;
            _referenz = 0.0;
            _consecutiveSpikeSamples = 0;

            // Wenn der aktuelle Zaehlerstand gueltig ist, sofort als neuen Referenzpunkt setzen,
            // damit die Zaehlung nicht auf einem fremden/veralteten Wert "haengt"
            if (Stand.HasValue && IsStandValid(Stand.Value))
            {
                // Uses the same scaling as Execute, so later deltas are compared in the same
                // units.
                _referenz = Stand.Value * GetUmrechnungsfaktor();
                _referenzSet = true;
                PersistValue("Referenz", _referenz);
            }

            AbnahmeGesamt.Value = 0.0;
            ZunahmeGesamt.Value = 0.0;
            VerhaeltnisProzent.Value = 0.0;
            // If Stand was invalid, the reference stays unset and this output is set to 0.
            WertBeruhigt.Value = _referenz;
        }

        private void DeletePersistedValue(string key)
        {
            try

            {
                // Only keys that exist are deleted. Any exception is swallowed here, whereas the
                // other persistence helpers catch only CommunicationException.
                if (_persistence.GetValue(this, key) != null)
                {
                    _persistence.DeleteValue(this, key);
                }

            }
            catch (Exception)
            {
                // Best effort
            }
        }

        private void PersistValue(string key, double value)
        {
            try
            {
                // "G17" with the invariant culture writes a round-trippable value that LoadDouble
                // and LoadState parse back the same way regardless of locale.
                _persistence.SetValue(this, key, value.ToString("G17", CultureInfo.InvariantCulture));
            }
            catch (CommunicationException)
            {
                // Best effort: logic continues even if persistence temporarily fails
            }
        }

        private double LoadDouble(string key)
        {
            try
            {
                // A missing, empty or unparsable value falls through to 0.0.
                string raw = _persistence.GetValue(this, key);
                if (!string.IsNullOrEmpty(raw) &&
                    double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    return value;
                }
            }
            catch (CommunicationException)
            {
                // Keep default zero when key is unavailable
            }

            return 0.0;
        }

        private string LoadString(string key)
        {
            try
            {
                // A null value becomes "", which TryParse in LoadState rejects, so it leaves the
                // reference unset.
                return _persistence.GetValue(this, key) ?? "";
            }
            catch (CommunicationException)
            {
                // Keep default
            }

            return "";
        }

        #endregion
    }
}
