/*
 * Timed configuration for one arena week: a battleground element with its buff percentage, cards
 * of the week with their buff, and the team size. Its Start coroutine loads the weekly cards on
 * demand behind the connecting screen. OnDestroy unloads them, and pops that screen if loading
 * never finished.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
using UnityEngine;


[JsonObject(MemberSerialization.OptIn)]
public class ArenaWeek : TimedResource
{
    [SerializeField, JsonProperty]
    public Card.ECardElement battlegroundEffect;

    [SerializeField, JsonProperty]
    public int elementBuffPercentage;

    [SerializeField, JsonProperty]
    public List<OnDemandCard> cardsOfTheWeek;

    [SerializeField, JsonProperty]
    public int cardBuffPercentage;

    [SerializeField, JsonProperty]
    public int teamSize;

    
    public override bool ExcludeFromConfigResourceManager { get { return true; } }

    public bool IsCardOfTheWeek(Card card)
    {
        // Compares Ids through each loaded reference's Card component and skips entries whose
        // reference is null, so it gives false for cards not yet loaded.
        return this.cardsOfTheWeek.FindIndex(x => x.Reference != null && x.Reference.GetComponent<Card>().Id.Equals(card.Id))>-1;
    }

    /// <summary>
    /// Marks an unmatched Push so OnDestroy can balance it with one Pop.
    /// </summary>
    private bool pushed_connecting_ui = false;

    private System.Collections.IEnumerator Start()
    {
        Singleton<ConnectingUI>.Instance.Push();
        pushed_connecting_ui = true;

        List<IOnDemandReference> l = new List<IOnDemandReference>();

        this.cardsOfTheWeek.ForEach(x => l.Add(x));

        // Waits until all weekly cards are loaded before the screen is popped.
        yield return OnDemandReferenceLoader.Load(l);

        Singleton<ConnectingUI>.Instance.Pop();
        pushed_connecting_ui = false;
    }

    private void OnDestroy()
    {
        foreach(OnDemandCard card in this.cardsOfTheWeek)
        {
            card.Unload(true);
        }
        // Only pops if Start was interrupted between its Push and Pop, which keeps the connecting
        // UI stack balanced.
        if (pushed_connecting_ui)
        {
            Singleton<ConnectingUI>.Instance.Pop();
        }
    }
}
