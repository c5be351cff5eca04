/*
 * Contract for an object holding a NetworkElement in a Network: anchor and path positions mapped
 * to world space, deletion handling, optional road and sidewalk access, and a settable selection
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public interface INetworkElementHolder {
        NetworkElement NetworkElement { get; }

        bool Initialized { get; }
        Network Network { get; }
        Transform Transform { get; }

        Vector3 GetWorldAnchorPosition(NetworkElement.AnchorID anchorUid);
        Vector3 PathToWorldCoordinates(Vector3 inPathCoordinates);
        void HandleDeleted();

        bool HasRoad();
        RoadHolder GetRoad();
        bool HasSidewalk();
        SidewalkHolder GetSidewalk();

        List<INetworkElementHolder> SelectedHolders { get; set; }
    }
