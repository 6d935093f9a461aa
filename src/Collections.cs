/*
 * Indexes each kind of tool by the Guid the tool reports as its ID, one keyed collection per tool
 * base class, so the engine can go from a details object straight to the tool.
 */
using System;
using System.Collections.ObjectModel;

namespace IEDiagDLL
{
    internal class DataCollectorCollection : KeyedCollection<Guid, DataCollector>
    {
        public DataCollectorCollection()
        {
        }

        /// <summary>
        /// The key is read when an item is added, so two tools with the same ID make Add throw
        /// ArgumentException. The indexer throws KeyNotFoundException for an ID that was never
        /// added.
        /// </summary>
        protected override Guid GetKeyForItem(DataCollector item)
        {
            return item.ID;
        }
    }

    internal class TroubleShooterCollection : KeyedCollection<Guid, TroubleShooter>
    {
        public TroubleShooterCollection()
        {
        }

        protected override Guid GetKeyForItem(TroubleShooter item)
        {
            return item.ID;
        }
    }

    internal class MechanicCollection : KeyedCollection<Guid, Mechanic>
    {
        public MechanicCollection()
        {
        }

        protected override Guid GetKeyForItem(Mechanic item)
        {
            return item.ID;
        }
    }

    internal class CapturesCollection : KeyedCollection<Guid, CaptureTool>
    {
        public CapturesCollection()
        {
        }

        protected override Guid GetKeyForItem(CaptureTool item)
        {
            return item.ID;
        }

    }

}
