/*
 * Flips an Image between open and closed sprites at random intervals between minTime and maxTime,
 * starting after one random delay and looping while the image exists.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class BlinkingImage : MonoBehaviour {

	public Sprite open;
	public Sprite closed;

	public float minTime;
	public float maxTime;

	public float blinkingTime;
	public float blinkingProbability;

	Image image;

	IEnumerator Start() {
		image = GetComponent<Image>();

		if(image!=null) {
			yield return new WaitForSeconds(Random.Range(minTime,maxTime));
			StartCoroutine(Swap());
		}
	}

	IEnumerator Swap() {

		while(true) {

			if(image==null) {
				yield break;
			}

			float seconds = Random.Range(minTime,maxTime);

			// While closed, there is a blinkingProbability chance (Random.value is in 0 to 1, so
			// 0.3 means 30%) that the sprite stays closed only blinkingTime seconds.
			if(image.sprite==closed) {
				if(Random.value<blinkingProbability) {
					seconds = blinkingTime;
				}					
			}

			yield return new WaitForSeconds(seconds);

			if(image!=null) {
				// Any sprite that is not open, including one that is neither, becomes open.
				image.sprite = image.sprite==open? closed:open;
			}

		}

	}

}
