/*
 * Observer for a network-volume collection. A full refresh delivers the sorted list, while
 * additions, deletions and updates arrive one volume at a time; updates carry both the old and the
 * new volume.
 */
using System.Collections.Generic;

namespace Selrinor {
    public interface NetworkVolumeFactoryChangeListener {
        void NetworkVolumeFactoryNetworkVolumeListWasRefreshed(List<NetworkVolume> theSortedNetworkVolumes);
        void NetworkVolumeFactoryNetworkVolumeWasAdded(NetworkVolume theNetworkVolume);
        void NetworkVolumeFactoryNetworkVolumeWasUpdatedFromTo(NetworkVolume theExisting, NetworkVolume theUpdated);
        void NetworkVolumeFactoryNetworkVolumeWasDeleted(NetworkVolume theNetworkVolume);
    }
}
