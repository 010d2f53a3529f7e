/*
 * Adds a tr extension on strings that returns the given string unchanged, with no lookup or
 * translation.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.Questionare;
using Newtonsoft.Json;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public static class Extensions
    {
        public static string tr(this string translate)
        {
            return translate;
        }
    }
}
