/*
 * Smooths noisy probe readings with an exponential moving average that weights each new value at
 * 75% and the running value at 25%. A reading is released only when the new average moves less
 * than a tolerance from the previous one. The string overload parses text and returns stabilising
 * text until the value settles, or an empty string for unreadable input. The float overload skips
 * NaN and returns null until the value settles. Both overloads update the same running value and
 * last-call time, so mixing them on one instance blends their readings.
 */
using System;
using System.Globalization;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    // This class reduce wobble in temperature reading
    // by comparing the latest readings against the
    // historical rolling mean.
    //
    // Reference:
    //     https://math.stackexchange.com/a/437686
    public class TemperatureSmoother
    {
        /// <summary>
        /// For example, with a running value of 20.0 and an input of "20.4", the average is 20.3
        /// and it moves by 0.3. A stableDelta of 0.5 returns "20.3". If the call comes 500 ms after
        /// the previous one, the tolerance is 0.25 and stabilising text is returned instead.
        /// </summary>
        public string Smooth(string rawReading, decimal stableDelta)
        {
            // The tolerance has a floor of 0.01. Calls made strictly between 400 and 650 ms apart
            // halve it after the floor is applied, so it can drop to 0.005.
            var toleranceDelta = Math.Max((decimal)0.01, stableDelta);

            var thisCallTime = DateTime.UtcNow;

            if (_timeOfLastCall.HasValue)
            {
                var timeSinceLastCall = thisCallTime - _timeOfLastCall.Value;
                var millisecondsSinceLastCall = timeSinceLastCall.TotalMilliseconds;
                if (millisecondsSinceLastCall < 650 && millisecondsSinceLastCall > 400)
                {
                    toleranceDelta = toleranceDelta * (decimal)0.5;
                }
            }

            var weighting = (decimal)0.75; // Each call is weighted 75% current, 25% previous calls;
            var returnedReading = TemperatureProbeConstants.TemperatureStabilisingText;

            if (decimal.TryParse(rawReading, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal latestTemperature))
            {
                if (_rollingTemperature.HasValue)
                {
                    var smoothedReading = weighting * latestTemperature + (1 - weighting) * _rollingTemperature.Value;


                    if ((Math.Abs(smoothedReading - _rollingTemperature.Value) < toleranceDelta))
                    {
                        returnedReading = smoothedReading.ToString("0.0");
                    }
                    // The running value moves on even when the reading is withheld, so a steady
                    // input settles over later calls.
                    _rollingTemperature = smoothedReading;
                }
                else
                {
                    // The first parsed reading only seeds the average, so the first call returns
                    // stabilising text.
                    _rollingTemperature = latestTemperature;
                }
            }
            else
            {
                // Unreadable input returns an empty string and leaves the running value unchanged;
                // an empty input is not logged.
                returnedReading = string.Empty;
                if (rawReading != string.Empty)
                {
                    ServiceLocator.Current.GetInstance<ILogger>().Error($"Unexpected value from probe: '{rawReading}'");
                }
            }

            // The call time is recorded on every call, including failed parses, so the next
            // tolerance depends on the gap since any call.
            _timeOfLastCall = thisCallTime;

            return returnedReading;
        }

        /// <summary>
        /// Shorter gaps tighten the tolerance more here than in the string overload. For example, a
        /// stableDelta of 0.3 becomes 0.15 for a gap of 400 to 650 ms and 0.06 for a gap of 400 ms
        /// or less.
        /// </summary>
        public float? Smooth(float rawReading, decimal stableDelta)
        {
            var thisCallTime = DateTime.UtcNow;
            var returnedReading = (float?)null;

            // Windows IR probe API will return NaN until after it has sent
            // the first valid value.
            if (!float.IsNaN(rawReading))
            {
                // A NaN reading skips this whole block: it returns null and leaves the average
                // unchanged, but still updates the call time.
                var toleranceDelta = Math.Max((decimal)0.01, stableDelta);

                if (_timeOfLastCall.HasValue)
                {
                    var timeSinceLastCall = thisCallTime - _timeOfLastCall.Value;
                    var millisecondsSinceLastCall = timeSinceLastCall.TotalMilliseconds;


                    if (millisecondsSinceLastCall > 400 && millisecondsSinceLastCall < 650)
                    {
                        toleranceDelta = toleranceDelta * (decimal)0.5;
                    }
                    else if (millisecondsSinceLastCall > 0 && millisecondsSinceLastCall <= 400)
                    {
                        toleranceDelta = toleranceDelta * (decimal)0.2;
                    }

                    // The floor is applied again after scaling, so 0.02 × 0.2 = 0.004 becomes
                    // 0.01.
                    toleranceDelta = Math.Max((decimal)0.01, toleranceDelta);
                }

                const decimal weighting = (decimal)0.75; // Each call is weighted 75% current, 25% previous calls;

                var latestTemperature = Convert.ToDecimal(rawReading);
                if (_rollingTemperature.HasValue)
                {
                    var smoothedReading = weighting * latestTemperature +
                                          (1 - weighting) * _rollingTemperature.Value;

                    if ((Math.Abs(smoothedReading - _rollingTemperature.Value) < toleranceDelta))
                    {
                        // Rounded to one decimal place through double, so the float result matches
                        // the string overload's one-decimal display.
                        returnedReading = (float)Math.Round((double)smoothedReading, 1);
                    }
                    _rollingTemperature = smoothedReading;
                }
                else
                {
                    _rollingTemperature = latestTemperature;
                }
            }

            _timeOfLastCall = thisCallTime;

            return returnedReading;
        }

        /// <summary>
        /// This is the running average shared by both overloads; it stays null until the first
        /// valid reading.
        /// </summary>
        private decimal? _rollingTemperature;
        private DateTime? _timeOfLastCall;
    }
}
