using System.Collections.Generic;

/// <summary>
/// Can be a road, crossing, roundabout, highway infrastructure, etc.
/// </summary>
public interface IRoadUserHost {
        /// <summary>
        /// Exposed read-only; change it only through RegisterRoadUser and UnRegisterRoadUser.
        /// </summary>
        IReadOnlyList<RoadUser> RegisteredRoadUsers { get; }
        void RegisterRoadUser(RoadUser roadUser);
        void UnRegisterRoadUser(RoadUser roadUser);
    }
