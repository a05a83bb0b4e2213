using System;
using System.IO;
using Newtonsoft.Json;

namespace RalraDor.Network.CommonLibrary.Serializable
{
    /// <summary>
    /// The local user's profile (user id, nickname, oculus user id), read from a JSON file.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// Mirrors the profile file's JSON fields. A field missing from the file keeps its default:
        /// 0 for UserId and null for the others.
        /// </summary>
        [Serializable]
        private class UserProfileSerializable
        {
            public int UserId;
            public string NickName;
            /// <summary>
            /// Nullable so that a profile without an oculus id gives null, not 0.
            /// </summary>
            public ulong? OculusUserId;
        }

        /// <summary>
        /// Path of the profile file, beside the executable by default; a start may point it at another profile.
        /// </summary>
        public static string ProfileFilePath = Path.Combine(AppContext.BaseDirectory, "user_profile.json");

        private int _userId;
        private string _nickName;
        private ulong? _oculusUserId;

        /// <summary>
        /// Reads the user's ids from the profile file.
        /// </summary>
        public void LoadUserData()
        {
            // Each load reads and parses the file again. LoadUserData leaves the nickname as it
            // was.
            UserProfileSerializable profile = ReadProfile();
            _userId = profile.UserId;
            _oculusUserId = profile.OculusUserId;
        }

        /// <summary>
        /// Reads the user's settings (the nickname) from the profile file.
        /// </summary>
        public void LoadUserSettings()
        {
            _nickName = ReadProfile().NickName;
        }

        /// <summary>
        /// The user's id on the game server.
        /// </summary>
        public int GetUserId()
        {
            return _userId;
        }

        /// <summary>
        /// The nickname shown to the other users.
        /// </summary>
        public string GetNickName()
        {
            return _nickName;
        }

        /// <summary>
        /// The user's oculus id, null when the profile has none.
        /// </summary>
        public ulong? GetOculusUserId()
        {
            return _oculusUserId;
        }

        private UserProfileSerializable ReadProfile()
        {
            Logger.Info("UserInfo: reading the profile {0}", ProfileFilePath);
            // A missing file throws FileNotFoundException. A file holding only the JSON null gives
            // a null profile, and the callers then throw on its fields.
            return JsonConvert.DeserializeObject<UserProfileSerializable>(File.ReadAllText(ProfileFilePath));
        }
    }
}
