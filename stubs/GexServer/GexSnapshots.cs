// Stand-in del API GEX: calcula el snapshot servido a partir de la cadena de opciones
// (filas [strike, dte, gex_vol, gex_oi]) y guarda lo servido para history y max_priors.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GexStandIn
{
    internal class GexSnapshots
    {
        private const int Priors = 5;
        private readonly Dictionary<string, List<SortedDictionary<decimal, double>>> _served = new();

        public JObject Compute(string ticker, string dte, JObject input)
        {
            int maxDte = dte == "zero" ? 0 : dte == "one" ? 1 : 90;
            var rows = input["chain"]!.Select(r => (JArray)r).Where(r => r[1].Value<int>() <= maxDte).ToList();

            // Suma por strike
            var vol = new SortedDictionary<decimal, double>();
            var oi = new SortedDictionary<decimal, double>();
            foreach (var r in rows)
            {
                decimal k = r[0].Value<decimal>();
                vol[k] = vol.GetValueOrDefault(k) + r[2].Value<double>();
                oi[k] = oi.GetValueOrDefault(k) + r[3].Value<double>();
            }

            lock (_served)
            {
                if (!_served.TryGetValue(ticker + "|" + dte, out var past))
                    _served[ticker + "|" + dte] = past = new List<SortedDictionary<decimal, double>>();

                var strikes = new JArray(vol.Keys.Select(k =>
                    new JArray(k, vol[k], oi[k], new JArray(past.Select(p => p.GetValueOrDefault(k))))));

                // Strike cuyo gex_vol más cambió respecto de k requests atrás
                var maxPriors = new JArray();
                for (int n = 1; n <= past.Count && vol.Count > 0; n++)
                {
                    var back = past[past.Count - n];
                    decimal top = vol.Keys.MaxBy(k => Math.Abs(vol[k] - back.GetValueOrDefault(k)));
                    maxPriors.Add(new JArray(top, vol[top] - back.GetValueOrDefault(top)));
                }

                past.Add(vol);
                if (past.Count > Priors) past.RemoveAt(0);

                return new JObject
                {
                    ["spot"] = input["spot"],
                    ["delta_risk_reversal"] = input["delta_risk_reversal"],
                    ["min_dte"] = rows.Count > 0 ? rows.Min(r => r[1].Value<int>()) : -1,
                    ["call_wall"] = Wall(vol, +1),
                    ["put_wall"] = Wall(vol, -1),
                    ["major_pos_oi"] = Wall(oi, +1),
                    ["major_neg_oi"] = Wall(oi, -1),
                    ["sum_gex_vol"] = vol.Values.Sum(),
                    ["sum_gex_oi"] = oi.Values.Sum(),
                    ["zero_gamma"] = ZeroGamma(vol),
                    ["strikes"] = strikes,
                    ["max_priors"] = maxPriors
                };
            }
        }

        // Strike del mayor valor con ese signo (0 si no hay)
        private static decimal Wall(SortedDictionary<decimal, double> byStrike, int sign) =>
            byStrike.Where(p => p.Value * sign > 0).OrderByDescending(p => p.Value * sign).Select(p => p.Key).FirstOrDefault();

        // Donde la suma acumulada desde el strike más bajo pasa de negativa a no negativa, interpolado
        private static double ZeroGamma(SortedDictionary<decimal, double> vol)
        {
            double cum = 0, prevCum = 0;
            decimal prevK = 0;
            foreach (var (k, v) in vol)
            {
                cum += v;
                if (prevCum < 0 && cum >= 0)
                    return (double)prevK + (double)(k - prevK) * -prevCum / (cum - prevCum);
                prevCum = cum; prevK = k;
            }
            return 0;
        }
    }
}
