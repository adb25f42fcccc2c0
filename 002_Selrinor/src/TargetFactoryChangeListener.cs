/*
 * Observer for the target list. A full refresh delivers the sorted targets, while additions,
 * deletions and updates arrive singly, with updates carrying old and new.
 */
using System.Collections.Generic;

namespace Selrinor {
    public interface TargetFactoryChangeListener {
        void TargetFactoryTargetListWasRefreshed(List<Target> theSortedTargets);
        void TargetFactoryTargetWasAdded(Target theTarget);
        void TargetFactoryWasUpdatedFromTo(Target theExisting, Target theUpdated);
        void TargetFactoryTargetWasDeleted(Target theTarget);
    }
}
