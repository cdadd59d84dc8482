/// <summary>
/// How a store item is paid for; the name is sent to the server as the purchase "type".
/// </summary>
public enum StorePurchaseType
{
	Gems,
	Fragments,
	IAP,
	Free
}
