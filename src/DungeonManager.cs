/*
 * Decides which dungeon sequences and dungeons a player may enter and counts the stars earned in
 * them. Start clones each configured sequence as a child object. OpenDungeonSequences later reads
 * those children, checks each one's lock dungeon, star threshold and onboarding step against the
 * session's player, and caches the result. GetOpenDungeons, the star totals and the completion
 * test start from that open list or from player progress. An active challenge's sequence is
 * appended to both the full and the open lists.
 */
using Newtonsoft.Json;
using Onboarding;
using System;
using System.Collections.Generic;
using UnityEngine;

public class DungeonManager : SingletonConfig<DungeonManager>
{
	//it's fine to modify the values of this enum, but once this is in production we should not remove values from it
	public enum EDungeonStars
	{
		//STANDARD
		ONE = 0x01,
		TWO = 0x02,
		THREE = 0x04,
        //ELITE
        ELITE_ONE = 0x08,
        ELITE_TWO = 0x10,
		ELITE_THREE = 0x20,
        //EPIC
        EPIC_ONE = 0x40,
        EPIC_TWO = 0x80,
        EPIC_THREE = 0x100,
    };

    [JsonProperty]
    [JsonConverter( typeof(ConfigResourceListConverter))]
    public List<DungeonSequence> dungeonSequences;

    public bool allDungeonsAvailable = false;

    //Awake is too early for the dungeons to be loaded in editor
    void Start()
    {
        // The assets are cloned rather than used directly, so OpenDungeonSequences reads the
        // copies under this transform and finds nothing before this runs.
        foreach ( DungeonSequence seq in dungeonSequences ) {
            GameObject go = Instantiate( seq.gameObject );
            go.transform.SetParent( this.transform );
        }
    }

    //---------------------------------------------------

    public List<DungeonSequence> DungeonSequences {
        get {
            // A new list is built on each call, so adding the challenge never alters the
            // configured list.
            var dungeonSequences = new List<DungeonSequence>( this.dungeonSequences );
            if ( Challenges.Instance != null && Challenges.Instance.ActiveChallenge != null ) {
                dungeonSequences.Add( Challenges.Instance.ActiveChallenge.dungeonSequence );
            }
            return dungeonSequences;
        }
    }

    public List<DungeonSequence> CachedOpenDungeonSequences { get; set; }
    public List<DungeonSequence> OpenDungeonSequences {
        get {
            // Bypasses the cache and returns every sequence, including the challenge.
            if ( allDungeonsAvailable ) {
                return DungeonSequences;
            }
            else if ( CachedOpenDungeonSequences == null ) {
                CachedOpenDungeonSequences = new List<DungeonSequence>();
                var onboardingDungeons = GetOnboardingDungeons();
                int player_stars = Session.Instance.Player.GetTotalStarCount( onboardingDungeons ); // count the stars that won't be reset after finishing the dungeon prompt

                for ( int i = 0; i < transform.childCount; i++ ) {
                    var childTR = transform.GetChild( i );
                    DungeonSequence childDungeonSeq = childTR.GetComponent<DungeonSequence>();

                    // A sequence opens when it has no lock dungeon or that dungeon is completed,
                    // and the player's stars reach its starsLock. It is left out once its closing
                    // onboarding step is done or onboarding is skipped.
                    if ( childDungeonSeq.dungeonLock == null || Session.Instance.Player.CompletedDungeons.Contains( childDungeonSeq.dungeonLock.Id ) ) {
                        if ( player_stars >= childDungeonSeq.starsLock ) {
                            if ( childDungeonSeq.stepClose != null && (Session.Instance.Player.CompletedOnboardingSteps.Contains( childDungeonSeq.stepClose.Id ) || OnboardingManager.Instance.SkipOnboarding ) ) {
                                continue;
                            }

                            CachedOpenDungeonSequences.Add( childDungeonSeq );
                        }
                    }
                }
                if ( Challenges.Instance != null && Challenges.Instance.ActiveChallenge != null ) {
                    CachedOpenDungeonSequences.Add( Challenges.Instance.ActiveChallenge.DungeonSequence );
                }
            }

            return CachedOpenDungeonSequences;
        }
    }

    public bool IsAbleToBeUnlocked( DungeonSequence sequence )
    {
        List<DungeonSequence> dungeonSequences = OpenDungeonSequences;
        foreach ( var d in dungeonSequences ) {
            foreach ( var dungeon in d.dungeons ) {
                // Compares the dungeon objects themselves, not Ids: true when the sequence's lock
                // dungeon sits inside any open sequence.
                if ( dungeon == sequence.dungeonLock ) {
                    return true;
                }
            }
        }
        return false;
    }

    public List<DungeonBase> OpenDungeons( DungeonBase.EDungeonDifficulty difficulty )
	{
		List<DungeonBase> openDungeons = new List<DungeonBase>();

		foreach( DungeonSequence dungeonSequence in OpenDungeonSequences )
		{
			openDungeons.AddRange( GetOpenDungeons( dungeonSequence, difficulty ) );
		}

		return openDungeons;
	}

	//return a list of all Dungeons that are open for the given difficulty
	//won't include anything if the whole sequence is locked
	public List<DungeonBase> GetOpenDungeons( DungeonSequence sequence, DungeonBase.EDungeonDifficulty difficulty )
	{
		List<DungeonBase> openDungeons = new List<DungeonBase>();

		if ( !OpenDungeonSequences.Contains( sequence ) )
		{
			return openDungeons;
		}

		List<DungeonBase> availableDungeons = new List<DungeonBase>();

		availableDungeons.AddRange( sequence.dungeons );
		for ( int i = 0; i < availableDungeons.Count; i++ )
		{
			if (allDungeonsAvailable) {
				openDungeons.Add(availableDungeons[i]);
				continue;
			}

			// Always the last dungeon of the sequence, used by the first-dungeon checks for the
			// harder difficulties.
			DungeonBase dungeon = availableDungeons[availableDungeons.Count - 1];
			switch ( difficulty )
			{
				case DungeonBase.EDungeonDifficulty.NORMAL:
					{
						// Normal mode opens dungeons in a chain: the first always, and each later
						// one once its predecessor is completed.
						if ( i == 0 || Session.Instance.Player.CompletedDungeons.Contains( availableDungeons[i - 1].Id ) )
						{
							openDungeons.Add( availableDungeons[i] );
						}
					}
					break;
				case DungeonBase.EDungeonDifficulty.ELITE:
					{
						// For a sequence A, B, C, elite A opens once C is completed, and elite B
						// opens once A holds the ELITE_ONE star.
						if ( (i == 0 && Session.Instance.Player.CompletedDungeons.Contains( dungeon.Id )) ||
							 (i > 0 && Session.Instance.Player.HasDungeonStar( availableDungeons[i - 1], EDungeonStars.ELITE_ONE ) ) )
						{
							openDungeons.Add( availableDungeons[i] );
						}
					}
					break;
				case DungeonBase.EDungeonDifficulty.EPIC:
					{
                        // Epic A needs C completed with ELITE_ONE; later dungeons need EPIC_ONE on
                        // the one before. Any other difficulty value opens nothing.
                        if ( (i == 0 && Session.Instance.Player.CompletedDungeons.Contains( dungeon.Id ) && 
                              Session.Instance.Player.HasDungeonStar( dungeon, EDungeonStars.ELITE_ONE )) ||
						     (i > 0 && Session.Instance.Player.HasDungeonStar( availableDungeons[i - 1], EDungeonStars.EPIC_ONE ) ) )
						{
							openDungeons.Add( availableDungeons[i] );
						}
					}
					break;
			}
		}

		return openDungeons;
	}

	public bool IsDungeonOpen( DungeonBase d, DungeonBase.EDungeonDifficulty difficulty )
	{
		foreach ( DungeonSequence sequence in OpenDungeonSequences )
		{
			// Compares by Id, so a different instance of the same dungeon still matches.
			if ( GetOpenDungeons( sequence, difficulty ).Find( x => x.Id == d.Id ) != null )
			{
				return true;
			}
		}

		return false;
	}


    public int GetDungeonStars( DungeonBase d )
    {
        for ( int i = 0; i < OpenDungeonSequences.Count; i++ )
        {
            DungeonSequence ds = OpenDungeonSequences[i];
            for ( int j = 0; j < ds.dungeons.Count; j++ )
            {
                DungeonBase d2 = ds.dungeons[j];
                if ( d2.Id == d.Id )
                {
                    // Returns the player's raw value for the dungeon, which
                    // GetDungeonSequenceStars reads as a bit mask; dungeons outside open sequences
                    // give 0.
                    return Session.Instance.Player.GetDungeonStars( d );
                }
            }
        }
        return 0;
    }

    public int GetDungeonSequenceStars(DungeonSequence ds, ref int total )
    {
		int stars = 0;
		total = 0;

		//the lowest 9 bits are for stars
		int starBitCount = Enum.GetValues(typeof(EDungeonStars)).Length;

		if((ds != null) && ds.lockHighestDifficulty) {
			// Drops the three epic bits, leaving the six standard and elite ones.
			starBitCount -= 3;
		}

		for ( int i = 0; i < OpenDungeonSequences.Count; i++ ) {
			DungeonSequence o_ds = OpenDungeonSequences[i];
			// A sequence outside the open list matches nothing here, leaving both stars and total
			// at 0.
			if ( o_ds.Id == ds.Id ) {	
				for ( int j = 0; j < o_ds.dungeons.Count; j++ ) {
					DungeonBase d = o_ds.dungeons[j];
					int stars_dungeon = Session.Instance.Player.GetDungeonStars( d );

					// Each dungeon contributes every countable bit to the maximum. For example, a
					// value of 0x0B has ONE, TWO and ELITE_ONE set, adding 3 stars out of 9.
					total += starBitCount;

					for(int k = 0; k < starBitCount; k++)
					{
						if ((stars_dungeon & (1 << k)) != 0)
						{
							stars += 1;
						}
					}
				}
			}
		}

		return stars;
    }

    public DungeonSequence GetSequence( DungeonBase d )
    {
        foreach ( var ds in DungeonSequences ) {
            // Searches all sequences, open or not, and returns the first one holding a dungeon
            // with the same Id.
            if ( ds.dungeons.Find( x => x.Id == d.Id ) != null ) {
                return ds;
            }
        }
        return null;
    }

    public int GetDungeonSequenceIndex( DungeonSequence s )
    {
        var seq = DungeonSequences.Find( x => x.Id == s.Id );
        // The index is a position in a freshly built list: configured order, with an active
        // challenge last. It is -1 when no Id matches.
        return seq == null ? -1 : DungeonSequences.IndexOf( seq );
    }

    public int GetPlayerCollectedStars(ref int totalStars )
	{
		int stars = 0;
		totalStars = 0;
		foreach( DungeonSequence seq in dungeonSequences )
		{
            // Onboarding sequences, which have a stepClose, and the challenge sequence are left
            // out of the collected totals.
            if ( seq.stepClose == null ) {
                int total = 0;
                int curr = GetDungeonSequenceStars( seq, ref total );
                totalStars += total;
                stars += curr;
            }
		}
		return stars;
	}

    public bool HasPlayerCompletedDungeon( DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty )
    {
        switch ( difficulty ) {
        case DungeonBase.EDungeonDifficulty.NORMAL:
            if ( Session.Instance.Player.CompletedDungeons.Contains( dungeon.Id ) ) {
                return true;
            }
            break;
        case DungeonBase.EDungeonDifficulty.ELITE:
            // Elite and epic completion also require the matching first star of that difficulty.
            if ( Session.Instance.Player.CompletedDungeons.Contains( dungeon.Id ) 
                 && Session.Instance.Player.HasDungeonStar( dungeon, EDungeonStars.ELITE_ONE ) ) {
                return true;
            }
            break;
        case DungeonBase.EDungeonDifficulty.EPIC:
            if ( Session.Instance.Player.CompletedDungeons.Contains( dungeon.Id ) 
                 && Session.Instance.Player.HasDungeonStar( dungeon, EDungeonStars.EPIC_ONE ) ) {
                return true;
            }
            break;
        }

        return false;
    }

    public List<string> GetOnboardingDungeons() {
        List<string> dungeons = new List<string>();
        foreach( DungeonSequence seq in dungeonSequences ) {
            // Collects the Ids of every dungeon in sequences that have a stepClose;
            // OpenDungeonSequences passes them to the player's star count.
            if( seq.stepClose != null ) {
                foreach( DungeonBase db in seq.dungeons ) {
                    dungeons.Add( db.Id );
                }
            }
        }
        return dungeons;
    }
}
