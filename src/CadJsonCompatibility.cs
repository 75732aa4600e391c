/*
 * JSON helpers: DescendantProperties walks a token tree and yields every property in it, and
 * MergeObjectsIgnoringNulls lays an override object over a copy of a baseline, recursing into
 * nested objects and skipping null values.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarsaLor
{
    internal static class CadJsonCompatibility
    {
        /// <summary>
        /// Yields the token itself if it is a property, then recurses into each container child; a
        /// JProperty is a container, so its value is visited too.
        /// </summary>
        public static IEnumerable<JProperty> DescendantProperties(JToken token)
        {
            if (token == null) yield break;
            JProperty property = token as JProperty;
            if (property != null) yield return property;
            JContainer container = token as JContainer;
            if (container == null) yield break;
            foreach (JToken child in container.Children())
                foreach (JProperty descendant in DescendantProperties(child))
                    yield return descendant;
        }

        /// <summary>
        /// Example: baseline {"Depth":5,"opts":{"a":1}} merged with
        /// {"depth":10,"opts":{"b":2},"x":null} gives {"Depth":10,"opts":{"a":1,"b":2}}. Names
        /// match ignoring case, the baseline's spelling is kept, and null entries are dropped.
        /// </summary>
        public static JObject MergeObjectsIgnoringNulls(JObject baseline, JObject overrides)
        {
            JObject result = baseline == null ? new JObject() : new JObject(baseline);
            MergeInto(result, overrides);
            return result;
        }

        private static void MergeInto(JObject target, JObject source)
        {
            if (target == null || source == null) return;
            foreach (JProperty sourceProperty in source.Properties())
            {
                JToken sourceValue = sourceProperty.Value;
                if (sourceValue == null || sourceValue.Type == JTokenType.Null || sourceValue.Type == JTokenType.Undefined) continue;
                JProperty targetProperty = target.Properties().FirstOrDefault(property => string.Equals(property.Name, sourceProperty.Name, StringComparison.OrdinalIgnoreCase));
                JObject targetObject = targetProperty == null ? null : targetProperty.Value as JObject;
                JObject sourceObject = sourceValue as JObject;
                if (targetObject != null && sourceObject != null)
                {
                    MergeInto(targetObject, sourceObject);
                    continue;
                }
                // Non-object values replace the target outright, and they are cloned so the result
                // shares no tokens with source.
                JToken clonedValue = sourceValue.DeepClone();
                if (targetProperty == null) target.Add(new JProperty(sourceProperty.Name, clonedValue));
                else targetProperty.Value = clonedValue;
            }
        }
    }
}
