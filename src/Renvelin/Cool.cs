using Godot;
using static Godot.ResourceLoader;

namespace Renvelin
{
    public class Cool
    {
        public static Cool RATE_THIS = new Cool("https://store.example/apps/game1", "RateThis.png", true); // rate this
        /// <summary>
        /// RATE_THIS must stay at index 0, because getRandomCool skips index 0 to avoid it and
        /// hearts falls back to COOLS[0].
        /// </summary>
        public static Cool[] COOLS = new Cool[]
        {

            RATE_THIS,
            new Cool("https://store.example/apps/game2", "RotoForce_Android.png"), // roto android
            new Cool("https://game2.example", "RotoForce_Steam.png"), // roto steam
            new Cool("https://dev1.example", "MoreByMe.png"),//  more by me
            new Cool("https://dev2.example", "MoreByMe2.png"), // more by me
            new Cool("https://social1.example/dev", "ComplainToMeOnSocialMedia_Twitter.png"), // complain on social media
            new Cool("https://social1.example/dev", "PraiseMeOnSocialMedia_Twitter.png"), // twitter praise on social media
            new Cool("https://social2.example/@dev", "ComplainToMeOnSocialMedia_Mastodon.png"), // complain mastodon
            new Cool("https://social2.example/@dev", "PraiseMeOnSocialMedia_Mastodon.png"), // mastodon praise on social media
            new Cool("https://store.example/apps/game3", "Multimerge.png"), // multimerge

            new Cool("https://store.example/apps/game4", "Infinitris.png"), // infinitris
        };

        public static Cool[] HEARTS_ANDROID =
        {
                new Cool("https://store.example/developer/dev", "MoreAndroidGamesByMe.png"),// more android games by me
                new Cool("https://store.example/apps/game2", "RotoForce_Android.png"), // roto android
                new Cool("https://store.example/apps/game3", "Multimerge.png"), // multimerge
                new Cool("https://store.example/apps/game4", "Infinitris.png"), // infinitris

            new Cool("https://social2.example/@dev", "PraiseMeOnSocialMedia_Mastodon.png"), // mastodon praise on social media
        };

        public string link;
        public string image;
        public bool ratingLink; 

        public Cool(string link, string image)
        {
            this.link = link;
            this.image = image;
        }

        public Cool(string link, string image, bool ratingLink)
        {
            this.link = link;
            this.image = image;
            this.ratingLink = ratingLink;
        }

        public static Cool getRandomCool(bool hasBeenRated)
        {
            
            if (hasBeenRated)
            {
                // With the 11 entries here, Randi modulo 10 plus 1 gives an index from 1 to 10,
                // which leaves out RATE_THIS.
                return COOLS[GD.Randi() % (COOLS.Length - 1) + 1];
            }
            return COOLS[GD.Randi() % COOLS.Length];
        }

        public bool openURL(Main main)
        {
            OS.ShellOpen(link);
            if (ratingLink)
            {
                // Only the rating entry sets the rated flag; the return value tells the caller
                // whether that happened.
                main.configData.rated = true;
                return true;
            }
            return false;
        }

        public Texture loadImage()
        {
            return Load<Texture>("res://cool/" + image);
        }

        public Cool hearts(bool hasBeenRated)
        {
            var coolArray = HEARTS_ANDROID;
           var heartsIndex = 0;
            for (int i = 0; i < coolArray.Length; i++)
            {
                // Matching is by reference, so an instance taken from COOLS is never found here;
                // heartsIndex then stays 0, giving the first hearts entry.
                if (coolArray[i] == this)
                {
                    heartsIndex = i + 1;
                    break;
                }
            }
            // Past the last entry it wraps: for the last of the 5 entries heartsIndex is 5, which
            // returns the first hearts entry if already rated, or the rating prompt otherwise.
            if(heartsIndex >= coolArray.Length)
            {
                if (hasBeenRated)
                {
                    return coolArray[0];
                }
                else
                {
                    return COOLS[0];
                }
            }
            return coolArray[heartsIndex];
        }
    }

}
