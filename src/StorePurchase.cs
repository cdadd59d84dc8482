/*
 * Payment method contract: a cost label and a purchase starter.
 */
using UnityEngine;

public abstract class StorePurchase : MonoBehaviour {
    public abstract string CostString { get; }
	public abstract void InitiatePurchase(int quantity, int extra);
}
