/*
 * Persists config data as one line of JSON in the user data folder. SaveConfig writes the object's
 * toDict output, and LoadConfig parses the line back through fromDict, returning false when no
 * save file exists yet.
 */
using Godot;
using static Godot.File;
using static Godot.GD;
using Godot.Collections;
using static Godot.JSON;
using Directory = Godot.Directory;

namespace Renvelin
{
	public class ConfigSaver
	{
        private static string CONFIGSAVE = "blockmerger-config";

        public static bool LoadConfig(ConfigInterface configData)
        {
			File file = new File();
			if (file.FileExists("user://" + CONFIGSAVE + ".save"))
			{
				file.Open("user://" + CONFIGSAVE + ".save", File.ModeFlags.Read);
				Dictionary dict =
					(Dictionary)Parse(file.GetLine()).Result;
                configData.fromDict(dict);
                file.Close();
                return true;
			}
            return false;
		}

		public static void SaveConfig(ConfigInterface configData)
		{
			File file = new File();
            var dict = configData.toDict();
			file.Open("user://" + CONFIGSAVE + ".save", File.ModeFlags.Write);
			file.StoreLine(JSON.Print(dict));
			file.Close();
		}

		public static void DumpConfig()
		{
			Storage.dumpFileIntoUserStorage(CONFIGSAVE + ".save");
		}

	}
}
