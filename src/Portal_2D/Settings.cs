/*
 * Keeps three boolean options in static fields, loads them from the application's isolated storage
 * settings in the static constructor, and writes each one back through its setter. A setter does
 * nothing when the value is unchanged; otherwise it updates the field, stores the value under a
 * fixed key and saves. Storage errors are swallowed, so the new value still applies for the rest
 * of the run. Changing the sound option also starts or stops background music.
 */
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;
using System.IO.IsolatedStorage;

namespace Portal_2D
{
    public static class Settings
    {
        static bool alwaysShowControls = false;
        public static bool AlwaysShowControls
        {
            get
            {
                return alwaysShowControls;
            }
            set
            {
                // Returning early on an unchanged value avoids a needless storage write and save.
                if (alwaysShowControls == value) return;
                alwaysShowControls = value;
                try
                {
                    IsolatedStorageSettings.ApplicationSettings["AlwaysShowControls"] = value;
                    Save();
                }
                catch { }
            }
        }

        static bool downloadLevels = true;
        public static bool DownloadLevels
        {
            get
            {
                return downloadLevels;
            }
            set
            {
                if (downloadLevels == value) return;
                downloadLevels = value;
                try
                {
                    IsolatedStorageSettings.ApplicationSettings["DownloadLevels"] = value;
                    Save();
                }
                catch { }
            }
        }

        static bool enableSounds = true;
        public static bool EnableSounds
        {
            get
            {
                return enableSounds;
            }
            set
            {
                if (enableSounds == value) return;
                enableSounds = value;
                try
                {
                    IsolatedStorageSettings.ApplicationSettings["EnableSounds"] = value;
                    Save();
                }
                catch { }
                // Called outside the try, so the music follows the new value even if saving
                // failed.
                SoundStateChanged();
            }
        }

        private static void Save()
        {
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        static Settings()
        {
            // Each read has its own try, so a missing key or a non-bool value leaves only that
            // field at its default.
            try { downloadLevels = (bool) IsolatedStorageSettings.ApplicationSettings["DownloadLevels"]; } catch { }
            try { alwaysShowControls = (bool)IsolatedStorageSettings.ApplicationSettings["AlwaysShowControls"]; } catch { }
            try { enableSounds = (bool)IsolatedStorageSettings.ApplicationSettings["EnableSounds"]; } catch { }
            // When sounds are disabled at startup, no call is made, so nothing is stopped.
            if (enableSounds) SoundStateChanged();
        }

        private static void SoundStateChanged()
        {
            // Music changes only while the game holds control of the media player.
            if (MediaPlayer.GameHasControl)
            {
                // The song is loaded through the content manager each time sounds are switched on.
                if (enableSounds)
                    MediaPlayer.Play(Game1.Game.Content.Load<Song>("Sounds/background"));
                else
                    MediaPlayer.Stop();
            }
        }
    }
}
