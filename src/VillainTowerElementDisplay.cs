/*
 * Fills each image slot that has a matching element with the manager's sprite for it, indexed by
 * the element's int value, and hides the slots left over.
 */
using UnityEngine ;
using UnityEngine.UI ;

public class VillainTowerElementDisplay : MonoBehaviour
{
	[ SerializeField ] Image[ ] elementImages ;

	public void DisplayElements( Card.ECardElement[ ] elements )
	{
		for( int i = 0 ; i < elementImages.Length ; i ++ )
		{
			if( i >= elements.Length )
			{
				elementImages[ i ].gameObject.SetActive( false ) ;
			}
			else
			{
				elementImages[ i ].gameObject.SetActive( true ) ;
				elementImages[ i ].sprite = VillainTowerManager.Instance.elementSprites[ (int)( elements[ i ] ) ] ;
			}
		}
	}
}
