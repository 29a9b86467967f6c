using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// A device that holds instruments in numbered slots (a dock). One instance of each
    /// container class is kept as a plug-in; Find lists the devices present and Create makes
    /// the container for one of them. Once Initialise has run, the container has its number
    /// among the containers of its type (ID) and takes instruments with AddInstrument, telling
    /// InstrumentAdded and InstrumentRemoved. Remove frees its number again.
    /// </summary>
    public abstract class InstrumentContainer
    {
        /// <summary>
        /// The numbers in use, by container type.
        /// </summary>
        private static readonly Dictionary<string, List<int>> idsInUse = new Dictionary<string, List<int>>();

        protected readonly Dictionary<int, InstrumentBase> instrumentSlots = new Dictionary<int, InstrumentBase>();
        protected readonly Dictionary<int, SlotMetaData> instrumentSlotMetaData = new Dictionary<int, SlotMetaData>();

        protected Core core;

        protected InstrumentContainer(Core core, string[] args)
        {
            this.core = core;
        }

        public class InstrumentAddRemoveEventArgs : EventArgs
        {
            public InstrumentAddRemoveEventArgs(InstrumentBase instrument)
            {
                Instrument = instrument;
            }

            public InstrumentBase Instrument { get; private set; }
        }

        /// <summary>
        /// Where a slot's picture, name and action button go on the container's picture, in its pixels.
        /// </summary>
        public class SlotMetaData
        {
            public string ImageName { get; set; }
            public NumXYWH ImagePosSize { get; set; }
            public NumXYWH NamePosSize { get; set; }
            public NumXYWH ActionPosSize { get; set; }
        }

        public event EventHandler<InstrumentAddRemoveEventArgs> InstrumentAdded;

        public event EventHandler<InstrumentAddRemoveEventArgs> InstrumentRemoved;

        public string TypeName { get; protected set; }

        /// <summary>Number of this container among the containers of its type, from 1.</summary>
        public int ID { get; private set; }

        public string Name { get; protected set; }

        /// <summary>Name of the container's picture.</summary>
        public string Image { get; protected set; }

        public NumXY ImageSize { get; protected set; }

        public int MaxSlotCount { get; protected set; }

        public int UsedSlotCount
        {
            get { return instrumentSlots.Count; }
        }

        /// <summary>The slots that hold an instrument.</summary>
        public IEnumerable<int> Slots
        {
            get { return instrumentSlots.Keys; }
        }

        public IEnumerable<InstrumentBase> Instruments
        {
            get { return instrumentSlots.Values; }
        }

        public abstract InstrumentContainer Create(Core core, string[] args);

        /// <summary>
        /// The devices of this kind present, each as the arguments Create takes.
        /// </summary>
        public abstract IList<string[]> Find();

        /// <summary>
        /// Puts the instrument in its slot if it sits in this container; false otherwise.
        /// </summary>
        public abstract bool AddInstrument(InstrumentBase instrument);

        public abstract void RemoveInstrument(InstrumentBase instrument);

        public abstract void TransferSettings(string sourceFileName);

        public abstract void TransferSettings(InstrumentBase sourceInstrument);

        public abstract void DoCommand(string command);

        /// <summary>
        /// Takes the lowest number not used by another container of this type.
        /// </summary>
        public virtual void Initialise()
        {
            lock (idsInUse)
            {
                string key = TypeName ?? string.Empty;
                List<int> ids;
                if (!idsInUse.TryGetValue(key, out ids))
                {
                    ids = new List<int>();
                    idsInUse.Add(key, ids);
                }
                int id = 1;
                while (ids.Contains(id))
                    id++;
                ids.Add(id);
                ID = id;
            }
        }

        /// <summary>
        /// The container is gone: its number is free again.
        /// </summary>
        public virtual void Remove()
        {
            lock (idsInUse)
            {
                List<int> ids;
                if (ID > 0 && idsInUse.TryGetValue(TypeName ?? string.Empty, out ids))
                    ids.Remove(ID);
                ID = 0;
            }
        }

        /// <summary>
        /// The instrument in the slot, null when the slot is empty.
        /// </summary>
        public InstrumentBase GetInstrument(int slot)
        {
            InstrumentBase instrument;
            return instrumentSlots.TryGetValue(slot, out instrument) ? instrument : null;
        }

        public SlotMetaData GetMetaData(int slot)
        {
            SlotMetaData data;
            return instrumentSlotMetaData.TryGetValue(slot, out data) ? data : null;
        }

        protected void InvokeInstrumentAdded(InstrumentBase instrument)
        {
            InstrumentAdded?.Invoke(this, new InstrumentAddRemoveEventArgs(instrument));
        }

        protected void InvokeInstrumentRemoved(InstrumentBase instrument)
        {
            InstrumentRemoved?.Invoke(this, new InstrumentAddRemoveEventArgs(instrument));
        }
    }

    /// <summary>
    /// A size or point in pixels.
    /// </summary>
    public struct NumXY
    {
        public NumXY(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
    }

    /// <summary>
    /// A rectangle in pixels: position and size.
    /// </summary>
    public struct NumXYWH
    {
        public NumXYWH(int x, int y, int w, int h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
        public int W { get; private set; }
        public int H { get; private set; }
    }
}
