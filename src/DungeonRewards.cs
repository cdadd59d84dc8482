using Newtonsoft.Json;

// Rewards are always given to a session player instance
public class DungeonRewards : ConfigResource
{
}
