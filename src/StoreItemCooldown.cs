/*
 * Cooldown duration resource with no behaviour beyond StoreItemDuration.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class StoreItemCooldown : StoreItemDuration {}
