/*
 * Config singleton holding tips read from the JSON items list; GetTip returns a random one with
 * its localised title in green above the body, or an empty string when there are none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

public class TipOfTheDay : SingletonConfig<TipOfTheDay> 
{
    [Serializable]
    public class TipOfTheDayItem
    {
        public string Title;
        public string Body;
    }
    [JsonProperty("items")] public List<TipOfTheDayItem> Items;

    public string GetTip()
    {
        if (Items.Count > 0)
        {
            // The integer max is exclusive, so every index can be picked.
            var item = Items[UnityEngine.Random.Range(0, Items.Count)];
            return $"<color=#00ff00>{item.Title.Localise()}:</color>\n\n{item.Body.Localise()}";
        }

        return string.Empty;
    }
}
