/*
 * Turns an integer value into a burst of coin objects that fly from this object's position to
 * random points on the ground plane, bounce, fade and are destroyed. Spray splits the value into
 * decimal digits, matches each digit to a prefab and queues that many copies of it. LateUpdate
 * spawns one queued coin per frame and steps every live Coin. Once both the queue and the live
 * list are empty while Game.Instance exists, it destroys this object. Awake must run before Spray,
 * because both lists are created there.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class CoinSpray : MonoBehaviour 
{
	public AudioClip soundEffect;

	public GameObject[] coinPrefabs;

	public float MinTime = 0.3f;
	public float MaxTime = 0.6f;

	public float MinSpread = 2.0f;
	public float MaxSpread = 5.0f;

	public float MaxSpin = 15.0f;
	public float SpinFade = 1.0f;
	public float ArcAmount = 1.0f;

	public float MaxArcAmount = 2.0f;

	public int NumBounces = 3;

	public float BounceTime = 0.5f;
	public float DisappearTime = 1.5f;

	public float BounceHeight = 0.5f;
	public float BounceDiminish = 4.0f;
	public float BounceDistScale = 1.0f;
	public float BounceSpin = 5.0f;

	public int MinDesiredCoins;

	/// <summary>
	/// When set, Spray and LateUpdate keep this object at the attachment's position, so coins
	/// launch from a moving point.
	/// </summary>
	Transform parentAttachment;

	List<Coin> Coins;
	List<GameObject> CoinsToGenerate;

	[AdvancedInspector.RangeValueAttribute( 0, 1000 )]
	public int numCoins = 0;

	/// <summary>
	/// One flying coin. Its random timing, target and spin are fixed in the constructor, and Update
	/// places the instance from elapsed life alone, returning false when the coin should be
	/// removed.
	/// </summary>
	public class Coin
	{
		GameObject Mesh;
		float CurrLife;
		float LifeTime;

		Vector3 StartPos;
		Vector3 EndPos;

		Vector3 Spinner;

		float BounceSpin;
		int NumBounces;

		public Coin( CoinSpray spray, GameObject prefab, Transform parent )
		{
			CurrLife = 0.0f;
			LifeTime = Mathf.Lerp( spray.MinTime, spray.MaxTime, Random.value );

			BounceSpin = Mathf.Lerp( -spray.BounceSpin, spray.BounceSpin, Random.value ); 
			NumBounces = Random.Range( spray.NumBounces, spray.NumBounces * 2 );

			StartPos = parent.position;

			float angle = Random.Range( 0.0f, 360.0f );
			Quaternion rot = Quaternion.Euler( 0, angle, 0 );

			// Widens the spread for high launch points: a start height of 10 gives 2x, while
			// anything at or below 5 keeps 1x.
			float heightOrZMagnifier = Mathf.Max( 1, StartPos.y * 0.2f );

			EndPos = StartPos + rot * ( new Vector3( Mathf.Lerp( spray.MinSpread, spray.MaxSpread, Random.value ) * heightOrZMagnifier, 0, 0 ) );
			EndPos.y = 0;

			Spinner = new Vector3( Mathf.Lerp( -spray.MaxSpin, spray.MaxSpin, Random.value ), Mathf.Lerp( -spray.MaxSpin, spray.MaxSpin, Random.value ), Mathf.Lerp( -spray.MaxSpin, spray.MaxSpin, Random.value ) );

			Mesh = MonoBehaviour.Instantiate( prefab ) as GameObject;
			Mesh.transform.position = StartPos;

			Mesh.transform.SetParent(spray.transform, true);
		}

		public bool Update( CoinSpray spray )
		{
			// t runs from 0 to 1 over the flight and keeps growing after landing; time spans
			// flight plus bounce and only drives the spin fade.
			float t = CurrLife / LifeTime;
			float time = CurrLife / ( LifeTime + spray.BounceTime );

			Vector3 pos = Vector3.Lerp( StartPos, EndPos, t );

			float arcAmount = spray.ArcAmount;

			// Higher launch points get a flatter arc. For example, ArcAmount 1 from height 0.25
			// gives 4, which is then capped at MaxArcAmount 2.
			if ( StartPos.y > 0.0f )
				arcAmount = spray.ArcAmount / StartPos.y;

			if ( arcAmount > spray.MaxArcAmount )
				arcAmount = spray.MaxArcAmount;

			pos.y += Mathf.Sin( Mathf.Clamp01( t ) * Mathf.PI ) * arcAmount;

			// bt is negative during the flight and passes 1 when the bounce phase ends, where g
			// reaches 0 and the humps vanish; |sin| makes NumBounces humps across bt 0 to 1.
			float bt = ( CurrLife - LifeTime ) / spray.BounceTime;

			if ( bt > 0 )
			{
				float g = Mathf.Pow( 1.0f - Mathf.Clamp01( bt ), spray.BounceDiminish );

				pos.y += Mathf.Abs( Mathf.Sin( bt * Mathf.PI * spray.NumBounces ) ) * arcAmount * spray.BounceHeight * g;

				// Adds a ground slide after landing, equal to the flight displacement scaled by
				// BounceTime/LifeTime; the 0.2 power front-loads it.
				Vector3 bof = ( EndPos - StartPos ) * spray.BounceTime / LifeTime;
				bof.y = 0;

				pos = pos + Vector3.Lerp( Vector3.zero, bof * spray.BounceDistScale, Mathf.Pow( Mathf.Clamp01( bt ), 0.2f ) );
			}

			Mesh.transform.position = pos;

			float spinFactor = 1.0f - Mathf.Clamp01( time );
			spinFactor = Mathf.Pow( spinFactor, spray.SpinFade );

			float bounceSpinTotal = Mathf.SmoothStep( 0, BounceSpin * Mathf.PI * 2.0f, Mathf.SmoothStep( 0, 1, Mathf.Clamp01( bt ) ) );

			Mesh.transform.rotation = Quaternion.Euler( Spinner.x * spinFactor * Mathf.Rad2Deg, ( Spinner.y * spinFactor + bounceSpinTotal ) * Mathf.Rad2Deg, Spinner.z * spinFactor * Mathf.Rad2Deg );

			// Advanced after placement, so the first frame shows the coin exactly at StartPos.
			CurrLife += Time.deltaTime;

			float ctime = (CurrLife - LifeTime) / spray.BounceTime;

			// bt is taken before the increment and ctime after it, so this is true only on the
			// frame the coin passes 1.5 BounceTime after landing; it starts a single 0.5 s fade to
			// transparent.
			if ( bt < 1.5f && ctime > 1.5f )
				iTween.ColorTo( Mesh, new Color( 1, 1, 1, 0 ), 0.5f );

			float t2 = ( CurrLife - LifeTime - spray.BounceTime ) / spray.DisappearTime;

			// For example, with LifeTime 0.4, BounceTime 0.5 and DisappearTime 1.5, the coin is
			// removed after 2.4 s of life.
			return t2 < 1.0f;
		}

		public void Destroy()
		{
            MonoBehaviour.Destroy( Mesh );
		}
	}

	void Awake()
	{
		Coins = new List<Coin>();
		CoinsToGenerate = new List<GameObject>();
	}

	[AdvancedInspector.Inspect]
	public void Spray()
	{
		Spray( null, numCoins );
	}

	public void Spray( Transform attachment, int value )
	{
		parentAttachment = attachment;

		if ( parentAttachment )
			transform.position = parentAttachment.position;

		List<int> values = new List<int>();

		// Digits are stored ones first, so 123 gives [3, 2, 1]; a zero or negative value queues
		// nothing, though the sound still plays.
		while ( value > 0 )
		{
			int val10Place = value % 10;
			values.Add( val10Place );

			value /= 10;
		}

		// Drops the lowest digits until there is at most one per prefab; with 3 prefabs, 1234
		// becomes [3, 2, 1].
		while ( values.Count > coinPrefabs.Length )
			values.RemoveAt( 0 );

		//*	looking for minimum spawned coins
		int totalValue = values.Aggregate( 0, ( x, y ) => x + y );

		// Breaks one unit of a higher digit into ten of the next lower one until the coin count
		// reaches MinDesiredCoins. For example, 21 with a minimum of 10 turns [1, 2] into [11, 1],
		// which is 12 coins.
		if ( ( values.Count >= 2 ) && ( totalValue < MinDesiredCoins ) )
		{
			int i = values.Count - 1;

			while ( i >= 1 )
			{
				if ( values[ i ] > 0 )
				{
					values[ i-1 ] += 10;
					values[ i ] -= 1;
				}
				else
					i--;

				totalValue = values.Aggregate(0, (x, y) => x + y);

				if ( totalValue >= MinDesiredCoins )
					break;
			}

		}

		// Aligns the ones digit with the last prefab: with 3 prefabs and digits [1, 2], the tens
		// use prefab 1 and the ones use prefab 2.
		int offset = coinPrefabs.Length - values.Count;

		if ( offset < 0 )
			offset = 0;

		for ( int i = values.Count - 1; i >= 0; i-- )
		{
			int val = values[ i ];

			for ( int j = 0; j < val; j++ )
				CoinsToGenerate.Add( coinPrefabs[ offset ] );

			offset++;

			if ( offset > coinPrefabs.Length )
				break;
		}

		if ( soundEffect )
			Performer.PlaySound( soundEffect, transform.position );
	}

	void LateUpdate()
	{
		if ( parentAttachment )
			transform.position = parentAttachment.position;

		if ( CoinsToGenerate.Count > 0 )
		{
			// Spawns one coin per frame, picked at random from the queue so the denominations mix.
			int i = Random.Range( 0, CoinsToGenerate.Count );
			Coin coin = new Coin( this, CoinsToGenerate[ i ], transform );
			Coins.Add( coin );
			CoinsToGenerate.RemoveAt( i );

			// The sound repeats each time the remaining queue count reaches a multiple of six,
			// including when it empties.
			if ( (CoinsToGenerate.Count % 6) == 0 && soundEffect )
				Performer.PlaySound( soundEffect, transform.position );
		}

		// Iterates backwards so that RemoveAt does not skip the next coin.
		for ( int i = Coins.Count - 1; i >= 0; i-- )
		{
			if ( !Coins[ i ].Update( this ) )
			{
				Coins[ i ].Destroy();
				Coins.RemoveAt( i );
			}
		}

		if ( Game.Instance && Coins.Count == 0 && CoinsToGenerate.Count == 0 )
		{
            Destroy(gameObject);
        }
	}
}
