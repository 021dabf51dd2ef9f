/*
 * Loads every sound effect into pools of AudioStreamPlayer nodes and routes play, stop, pause and
 * volume requests to them by file name. createAudioPlayers must run first. It fills the
 * soundEffectPlayers dictionary, keyed by the file-name constants, and every other method looks
 * players up there. Each pool hands out players through next(). The stop, resume and single-volume
 * calls reach back through prev() to the player that started last. Music tracks get one-player
 * entries in the same dictionary. Each track's finished signal calls musicFinished, so tracks keep
 * chaining within the current music group.
 */
using Godot;
using System;
using System.Collections.Generic;
using Renvelin;

namespace BlockMerger {

public class SoundFX : Resource
{
    private const bool DEBUG_PRINT_TRACKS = true;

    /// <summary>
    /// Key into musicGroups. playNextTrack sets it, and musicFinished and stopTrack read it to find
    /// the track list.
    /// </summary>
    public string currentMusicGroup = MUSIC_GROUP_GAMEPLAY;
    /// <summary>
    /// Static and shared by all instances. createAudioPlayers fills it with a single group,
    /// "gameplay", mapped to ListOfMusic.
    /// </summary>
    public static Dictionary<string, string[]> musicGroups = new Dictionary<string, string[]>();

	public const string MUSIC_1 = "Lobby Time.ogg";
	public const string MUSIC_2 = "Apero Hour.ogg";
	public const string MUSIC_3 = "Blockfusion_Elvalin_Evtevex.ogg";
	/// <summary>
	/// The order here must match the scene's music/m1, music/m2, music/m3 nodes, because
	/// createAudioPlayers pairs them by position.
	/// </summary>
	public static string[] ListOfMusic = new string[] { MUSIC_1, MUSIC_2, MUSIC_3 };
	public static string MUSIC_GROUP_GAMEPLAY = "gameplay";
	/// <summary>
	/// Index of the last started track within the current group's array. stopTrack uses it to find
	/// the track to pause.
	/// </summary>
	private int musicTrackIndex;

	public const string BEGIN_MERGE = "schwiup_end.ogg";
	public const string MERGE = "click.ogg";
    public const string HAMMER_HIT = "knock.ogg";
    public const string HAMMER_RUMBLE = "rumble1.ogg";
    public const string FREEZE_HIT = "freeze.ogg";
    public const string UNFREEZE = "unfreeze.ogg";
	public const string DRAMATIC_MERGE = "dramatic.ogg";
	public const string START_CINEMATIC = "ohm/ohm_start.ogg";
	public const string CINEMATIC_HUM_LOOP = "ohm/ohm_loop.ogg";
	public const string CONTINUE_CINEMATIC = "drama2.ogg";
	public const string CINEMATIC_FINISHED = "waou.ogg";
	public const string SELECT_TOOL = "click2.ogg";
    public const string UNSELECT_TOOL = "click2.ogg";
	public const string SELECT_BLOCK = "click2.ogg";
	public const string HIGHLIGHT_BTN = "click2.ogg";
	public const string SCORE_DING = "ding.ogg";
	public const string SCORE_DING_BIG = "ding2.ogg";
	public const string UNDO = "click2.ogg";
	public const string GROW = "woow.ogg";
	public const string STRETCH_TICK = "gummiringerl.ogg";
    public const string SPAWN = "pop2.ogg";
	public const string CLICK_ON_FACE = "face_on.ogg";
	public const string RELEASE_FACE = "face_off.ogg";
	public const string YAY_FACE = "face_yay.ogg";
    public const string PRE_MERGE_LOOP = "schup_loop2.ogg";
    public const string PUSH_START = "push_start.ogg";
    public const string PUSH_LOOP = "push_loop.ogg";
	public const string BUTTON_DOWN = "click.ogg";
	public const string BUTTON_RELEASE = "click.ogg";
    public const string BUTTON_DENIED = "click2.ogg";
    public const string HAMMER_CHARGE = "charge1.ogg";
    public const string FREEZE_CHARGE = "charge2.ogg";
    public const string NO_UNDO = "eeh.ogg";
    public const string SWIPE_MENU = "swipe.ogg";
    public const string FILL_BAR = "bob1.ogg";
    public const string FULL_BAR = "puing2.ogg";
    public const string HINT_POP = "poing2.ogg";
    public const string LINK_ESTABLISHED = "pzztzum.ogg";
    public const string KNOCK_ICE = "knock_ice.ogg";

    /// <summary>
    /// A string.Format pattern rather than a file. {0:00} pads to two digits, so the pattern
    /// expands to wow/wow-01.ogg through wow/wow-37.ogg. The pool is still stored under the pattern
    /// itself, so callers play it as WOWSA.
    /// </summary>
    public const string WOWSA = "wow/wow-{0:00}.ogg";
    public const string TOOL_TOKEN_LAND = "poing.ogg";
    public const string UNLOCKED_SOMETHING = "tadatada.ogg";
    public const string FILL_UNLOCK_BAR_SOME = "fill_progress3.ogg";
    public const string FILL_UNLOCK_BAR_FULL = "fill_progress2.ogg";

    public const string SFX_BUS = "SFX";
    public const string MUSIC_BUS = "Music";

    /// <summary>
    /// Several constants share one file, such as click2.ogg, so the file names repeat here.
    /// createAudioPlayers builds only one pool per distinct name, and those constants all end up
    /// using it.
    /// </summary>
    public static string[] ListOfSfx = new string[] {
	    BEGIN_MERGE,
		MERGE,
        HAMMER_HIT,
        HAMMER_RUMBLE,
        FREEZE_HIT,
        UNFREEZE,
		DRAMATIC_MERGE,
		START_CINEMATIC,
		CINEMATIC_HUM_LOOP,
		CONTINUE_CINEMATIC,
		CINEMATIC_FINISHED,
		SELECT_TOOL,
        UNSELECT_TOOL,
		SELECT_BLOCK,
		HIGHLIGHT_BTN,
		SCORE_DING,
		SCORE_DING_BIG,
		UNDO,
		GROW,
		STRETCH_TICK,
        SPAWN,
		CLICK_ON_FACE,
		RELEASE_FACE,
		YAY_FACE,
        PRE_MERGE_LOOP,
        PUSH_START,
        PUSH_LOOP,
		BUTTON_DOWN,
		BUTTON_RELEASE,
		BUTTON_DENIED,
        HAMMER_CHARGE,
        FREEZE_CHARGE,
        NO_UNDO,
        SWIPE_MENU,
        FILL_BAR,
        FULL_BAR,
        HINT_POP,
        LINK_ESTABLISHED,
        KNOCK_ICE,

        WOWSA,
        TOOL_TOKEN_LAND,
        UNLOCKED_SOMETHING,
        FILL_UNLOCK_BAR_SOME,
        FILL_UNLOCK_BAR_FULL
	};

    /// <summary>
    /// Sounds listed here keep their recorded pitch. Every other sound is wrapped in
    /// AudioStreamRandomPitch, which varies its pitch on each play.
    /// </summary>
    public static string[] ListOfNonPitchRandomizedSfx = new string[] {
        STRETCH_TICK,
        SCORE_DING,
        SCORE_DING_BIG,
        MERGE,
        FULL_BAR,
        CONTINUE_CINEMATIC
    };

    /// <summary>
    /// Pool of players for one sound. With more than one player, overlapping triggers land on
    /// different players instead of restarting the same one. polyphonyIndex is the position of the
    /// next player to hand out.
    /// </summary>
    public class SoundEffectPlayers
    {
        public string name;
        public int polyphonyIndex;
        public List<AudioStreamPlayer> audioStreamPlayers;

        public SoundEffectPlayers(string name)
        {
            this.name = name;
            this.audioStreamPlayers = new List<AudioStreamPlayer>();
        }

        public SoundEffectPlayers(string name, AudioStreamPlayer audioStreamPlayer)
        {
            this.name = name;
			this.audioStreamPlayers = new List<AudioStreamPlayer>();
            this.audioStreamPlayers.Add(audioStreamPlayer);
        }

        /// <summary>
        /// Throws on an empty pool. After a full pass the order is reshuffled, so repeated triggers
        /// of a pooled sound do not cycle in a fixed order; the player just handed out goes last,
        /// where prev() finds it.
        /// </summary>
        public AudioStreamPlayer next() {
            // With three players and index 2, this returns entry 2, the index reaches 3, and it
            // wraps to 0. In a one-player pool the wrap happens on every call, so the same player
            // is always returned.
            AudioStreamPlayer player = audioStreamPlayers[polyphonyIndex];
            polyphonyIndex++;
            if (polyphonyIndex >= audioStreamPlayers.Count) {
                polyphonyIndex = 0;
                audioStreamPlayers.Shuffle();
                audioStreamPlayers.Remove(player);
                audioStreamPlayers.Add(player);
            }
            return player;
        }

		/// <summary>
		/// Before any next() call, or right after a wrap to 0, this returns the last list entry,
		/// which after a reshuffle is the player most recently handed out.
		/// </summary>
		public AudioStreamPlayer prev()
		{
            // Stepping back from polyphonyIndex finds the player handed out last. At index 0 it
            // wraps to the last entry, which next() placed there on the wrap.
            int prevIndex = polyphonyIndex - 1;
            if (prevIndex < 0) {
                prevIndex = audioStreamPlayers.Count - 1;
            }
			AudioStreamPlayer player = audioStreamPlayers[prevIndex];
			return player;
		}
	}

    /// <summary>
    /// Each of these sounds gets 8 players. WOWSA gets WOW_COUNT players, and all other sounds get
    /// 1.
    /// </summary>
    public static string[] ListOfPolyphonySfx = new string[] {
        STRETCH_TICK,
        BEGIN_MERGE,
        SCORE_DING,
        SCORE_DING_BIG,
        FILL_BAR,
        TOOL_TOKEN_LAND,
        PRE_MERGE_LOOP
    };

    /// <summary>
    /// These sounds get Loop set on their OGG stream, so they play until stop or stopAll is called.
    /// </summary>
    public static string[] ListOfLoopingSfx = new string[] {
        PUSH_LOOP,
        PRE_MERGE_LOOP,
        CINEMATIC_HUM_LOOP
    };

    /// <summary>
    /// The node becomes the parent of every created player. It must also have music/m1 through
    /// music/m3 child nodes, one for each entry of ListOfMusic.
    /// </summary>
    public void createAudioPlayers(Node node) {

        musicGroups[MUSIC_GROUP_GAMEPLAY] = ListOfMusic;

        foreach (string sfx in ListOfSfx) {
            // This check skips repeated file names in ListOfSfx. Without it, Dictionary.Add would
            // throw on the second occurrence.
            if (!soundEffectPlayers.ContainsKey(sfx)) {

                SoundEffectPlayers sfxPlayers = new SoundEffectPlayers(sfx);

                int polyphonyCount = 1;
                if (contains(ListOfPolyphonySfx, sfx)) {
                    polyphonyCount = 8;
                }

                // For WOWSA, each of the 37 players loads a different clip, so next() picks among
                // distinct clips in shuffled order.
                bool isWowsa = sfx == WOWSA;
                if (sfx == WOWSA) {
                    polyphonyCount = WOW_COUNT;
                }

                for (int n = 0; n < polyphonyCount; n++) {

                    AudioStreamPlayer soundEffectPlayer = new AudioStreamPlayer();
                    
                    string path = "res://sfx/" + sfx;

                    if (isWowsa) {
						// The file number is n + 1, so numbering starts at 01 and not 00.
						path = "res://sfx/" + string.Format(sfx, n + 1);
					}

					AudioStream audioStream = ResourceLoader.Load<AudioStream>(path);

                    bool addRandomPitch = !contains(ListOfNonPitchRandomizedSfx, sfx);
                    if (addRandomPitch) {
                        AudioStreamRandomPitch randomPitchAudioStream = new AudioStreamRandomPitch();
                        randomPitchAudioStream.AudioStream = audioStream;
						soundEffectPlayer.Stream = randomPitchAudioStream;
                    } else {
						soundEffectPlayer.Stream = audioStream;
                    }

                    // Auto loop looping sfx
                    if (contains(ListOfLoopingSfx, sfx)) {
                        // Looping is set on the loaded stream itself. A looping sound that is not
                        // OGG Vorbis throws here and halts the rest of the setup.
                        if (audioStream is AudioStreamOGGVorbis) {
                            ((AudioStreamOGGVorbis)audioStream).Loop = true;
                        }
                        else {
                            throw new Exception("sfx needs to be ogg to loop");
                        }
                    }

                    // All effects go to the SFX bus, so their overall level can be set separately
                    // from the Music bus.
                    soundEffectPlayer.Bus = SFX_BUS;
					node.AddChild(soundEffectPlayer);

                    sfxPlayers.audioStreamPlayers.Add(soundEffectPlayer);
				}

                soundEffectPlayers.Add(sfx, sfxPlayers);

            }
        }

        // Music doesn't get pooled. It gets played.. That's it.
        int musicIndex = 1;
        // Music reuses players already placed in the scene. Each track is wrapped in a one-player
        // pool, so play, stop and prev() work on it the same way as on effects.
        foreach (string music in ListOfMusic) {

            AudioStreamPlayer soundEffectPlayer = node.GetNode<AudioStreamPlayer>("music/m" + musicIndex);
			SoundEffectPlayers playerStruct = new SoundEffectPlayers(music, soundEffectPlayer);
            // The finished signal calls musicFinished, which starts the next track in the current
            // group.
            soundEffectPlayer.Connect("finished", this, "musicFinished");
            soundEffectPlayers.Add(music, playerStruct);
            
            musicIndex += 1;
        }
    }

    public Dictionary<string, SoundEffectPlayers> soundEffectPlayers = new Dictionary<string, SoundEffectPlayers>();

    /// <summary>
    /// The first track is chosen at random. GD.Randi() % length yields 0 through length - 1, so
    /// with 3 tracks the index is 0, 1 or 2.
    /// </summary>
    public void playNextTrack(string musicGroup) {
        currentMusicGroup = musicGroup;
        int length = musicGroups[currentMusicGroup].Length;
        musicTrackIndex = (int) (GD.Randi() % length);
        GD.Print("Playing Music: " + musicGroups[currentMusicGroup][musicTrackIndex]);
        play(musicGroups[currentMusicGroup][musicTrackIndex]);
    }

    /// <summary>
    /// The track is paused, not stopped. play() clears StreamPaused before starting a player.
    /// </summary>
    public void stopTrack(string musicGroup) {
        string track = musicGroups[currentMusicGroup][musicTrackIndex];
        if (soundEffectPlayers.ContainsKey(track)) {
            soundEffectPlayers[track].prev().StreamPaused = true;
        }
    }

    public void musicFinished() {
        int length = musicGroups[currentMusicGroup].Length;
		// PosMod wraps to the first track: with 3 tracks, index 2 advances to 0.
		musicTrackIndex = Mathf.PosMod(musicTrackIndex + 1, length);
		GD.Print("Playing Music: " + musicGroups[currentMusicGroup][musicTrackIndex]);
		play(musicGroups[currentMusicGroup][musicTrackIndex]);
    }


	public static bool contains(string[] array, string value) {
		foreach (string next in array) {
			if (next.Equals(value)) {
				return true;
			}
		}
        return false;
	}

	/// <summary>
	/// An unknown name is only printed. Pitch is reset to 1 because play(sfx, pitchShift) may have
	/// changed it on this pooled player.
	/// </summary>
	public void play(string sfx) {
        if (!soundEffectPlayers.ContainsKey(sfx)) {
            GD.Print("audio not found: ", sfx);  
            return;
        }
        AudioStreamPlayer player = soundEffectPlayers[sfx].next();
        player.PitchScale = 1;
        player.StreamPaused = false;
        player.Play();
	}

    /// <summary>
    /// Unlike play(sfx), this indexes the dictionary directly, so an unknown name throws
    /// KeyNotFoundException. StreamPaused is left unchanged.
    /// </summary>
    public void play(string sfx, float pitchShift) {
        AudioStreamPlayer player = soundEffectPlayers[sfx].next();
		player.PitchScale = pitchShift;
		player.Play();
    }

    public const int WOW_COUNT = 37;

    /// <summary>
    /// Acts on the most recently handed-out player and restarts it only if it is not already
    /// playing.
    /// </summary>
    public void resume(string sfx) {
        AudioStreamPlayer player = soundEffectPlayers[sfx].prev();
		if (!player.Playing) {
            player.Play();
		}
    }

    public void setVolume(string sfx, float volumePercent) {
        // A linear 0..1 value maps onto -50..0 dB: 1 gives 0 dB, 0.5 gives -25 dB and 0 gives -50
        // dB. Only the most recent player is changed, while setVolumeOfAll changes the whole pool.
        float newVolumeDb = -50 + (volumePercent * 50);
        AudioStreamPlayer player = soundEffectPlayers[sfx].prev();
        player.VolumeDb = newVolumeDb;
    }

	public void setVolumeOfAll(string sfx, float volumePercent) {
		float newVolumeDb = -50 + (volumePercent * 50);
        foreach (AudioStreamPlayer player in soundEffectPlayers[sfx].audioStreamPlayers) {
			player.VolumeDb = newVolumeDb;
        }
	}

	public void stop(string sfx)
	{
		// Stops only the player that started last. Use stopAll to silence every overlapping
		// instance.
		AudioStreamPlayer player = soundEffectPlayers[sfx].prev();
		player.Stop();
	}

	public void stopAll(string sfx)
	{
        foreach (AudioStreamPlayer player in soundEffectPlayers[sfx].audioStreamPlayers) {
			player.Stop();
        }
	}
}

}
