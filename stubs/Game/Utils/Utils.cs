// Stand-in for the game's Utils: SerializableGuid, TimeUtils and CustomTmpTags.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utils
{
    [Serializable]
    public class SerializableGuid
    {
        public string value;

        public SerializableGuid(Guid guid) => value = guid.ToString();

        public override string ToString() => value;
    }

    public static class TimeUtils
    {
        // The local clock, and the session's clock (the host's, which is this process's).
        public static double LocalTimeSec => Time.timeAsDouble;
        public static double CurrentTimeOnServerSec => Time.timeAsDouble;
    }

    public static class CustomTmpTags
    {
        // The game's short text tags and the TextMeshPro markup they open.
        public static readonly Dictionary<string, string> tagToOpenValue = new Dictionary<string, string>
        {
            ["<danger>"] = "<color=#E0204A>",
            ["</danger>"] = "</color>",
            ["<bonus>"] = "<color=#3CC85A>",
            ["</bonus>"] = "</color>",
        };
    }
}
