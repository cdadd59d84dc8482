using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;

[AddComponentMenu("Card/Perk")]
public class Perk : MonoBehaviour, IPerkable  {

    // Use this for initialization
    void Start () {

    }
    
    // Update is called once per frame
    void Update () {
    
    }

    public bool CanPerk() {
        return true;
    }
}
