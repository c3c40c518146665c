/*
 * Holds tuning for enemies that follow players, read and written under the camelCase keys named in
 * each DataMember attribute.
 */
using System.Runtime.Serialization;

namespace GarroRel
{
    [DataContract]
    public sealed class FollowerAISettings
    {
        public FollowerAISettings()
        {
            FollowRadiusMeters = 50f;
            TickIntervalSeconds = 3f;
            GroupExpirySeconds = 600f;
        }

        /// <summary>
        /// The constructor gives this no default, so it stays 0 unless a value is set.
        /// </summary>
        [DataMember(Name = "detachPlayerRadiusMeters")]
        public float DetachPlayerRadiusMeters { get; set; }

        [DataMember(Name = "followRadiusMeters")]
        public float FollowRadiusMeters { get; set; }

        [DataMember(Name = "tickIntervalSeconds")]
        public float TickIntervalSeconds { get; set; }

        [DataMember(Name = "groupExpirySeconds")]
        public float GroupExpirySeconds { get; set; }
    }
}
