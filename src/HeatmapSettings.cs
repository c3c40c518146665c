/*
 * Holds the heat-map tuning, read and written under the camelCase DataMember keys rather than the
 * property names. The constructor sets a default for all eleven members.
 */
using System.Runtime.Serialization;

namespace GarroRel
{
    [DataContract]
    public sealed class HeatmapSettings
    {
        public HeatmapSettings()
        {
            CellSize = 64f;
            KillHeatGainPercent = 0.5f;
            HeatDecayPerMinute = 2f;
            WarnHeatPercent = 70f;
            CooldownMinutes = 60f;
            NotifyRadiusMeters = 150f;
            TickIntervalSeconds = 10f;
            NeighborhoodRadius = 1;
            FollowerMaxZombiesPerCell = 15;
            DecayDelaySeconds = 60f;
            EscortZombieCount = 4;
        }

        /// <summary>
        /// The key is cellSizeMeters, not cellSize, so data files must use that name.
        /// </summary>
        [DataMember(Name = "cellSizeMeters")]
        public float CellSize { get; set; }

        [DataMember(Name = "killHeatGainPercent")]
        public float KillHeatGainPercent { get; set; }

        [DataMember(Name = "heatDecayPerMinute")]
        public float HeatDecayPerMinute { get; set; }

        [DataMember(Name = "warnHeatPercent")]
        public float WarnHeatPercent { get; set; }

        [DataMember(Name = "cooldownMinutes")]
        public float CooldownMinutes { get; set; }

        [DataMember(Name = "notifyRadiusMeters")]
        public float NotifyRadiusMeters { get; set; }

        [DataMember(Name = "tickIntervalSeconds")]
        public float TickIntervalSeconds { get; set; }

        /// <summary>
        /// This is a whole number rather than a float in meters. With the default of 1, it reaches
        /// one cell beyond the centre.
        /// </summary>
        [DataMember(Name = "neighborhoodRadius")]
        public int NeighborhoodRadius { get; set; }

        /// <summary>
        /// This is an int, so a cap of 15 can't take a fractional value.
        /// </summary>
        [DataMember(Name = "followerMaxZombiesPerCell")]
        public int FollowerMaxZombiesPerCell { get; set; }

        /// <summary>
        /// The default of 60 seconds is one sixth of the 10-second tick count per ten minutes.
        /// </summary>
        [DataMember(Name = "decayDelaySeconds")]
        public float DecayDelaySeconds { get; set; }

        [DataMember(Name = "escortZombieCount")]
        public int EscortZombieCount { get; set; }
    }
}
