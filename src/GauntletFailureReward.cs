using Newtonsoft.Json;
using UnityEngine;

// Rewards are always given to a session player instance
public class GauntletFailureReward : ConfigResource 
{
}
