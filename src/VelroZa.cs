/*
 * Holds byte amounts as four base-1000 groups (bytes, kilobytes, megabytes, gigabytes) in the
 * TDataVolume value type, and a bindable set of server settings in CServerSettings. The
 * TDataVolume constructor carries overflow upward so that every group but gigabytes stays below
 * 1000. Its arithmetic and comparison operators depend on that normalized form, and totals in any
 * unit come from weighting the groups by powers of 1000. CServerSettings stores each setting as a
 * WPF dependency property whose change callback raises INotifyPropertyChanged with the property's
 * name, so both binding mechanisms see a replaced value. Its constructors give every instance its
 * own collections, and its copying constructor and Equals work field by field.
 */
namespace VelroZa
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security;
    using System.Security.Permissions;
    using System.Security.Principal;
    using System.ServiceProcess;
    using Microsoft.VisualBasic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Media.Animation;
    using System.Windows.Forms;

    /// <summary>
    /// Unit selector for TDataVolume totals; each member is 1000 times the one before it, not 1024.
    /// </summary>
    public enum EBandwidthUnits { Bps, KBps, MBps, GBps }

    /// <summary>
    /// Byte amount held as base-1000 digits: index 0 bytes, 1 kilobytes, 2 megabytes, 3 gigabytes.
    /// For example, 1,234,567 bytes passed to the constructor is held as 567 B, 234 kB, 1 MB, 0 GB.
    /// </summary>
    public struct TDataVolume
    {
        private uint[] mData;

        /// <summary>
        /// Allocates the array on first read so that default(TDataVolume), whose mData is null,
        /// reads as zero in every group. Copies made after allocation share the array reference,
        /// and only the constructor writes into it.
        /// </summary>
        private uint[] Data
        {
            get
            {
                if (mData == null)
                {
                    mData = new uint[4];
                }

                return mData;
            }
        }

        public uint Bytes
        {
            get
            {
                return Data[0];
            }
        }

        public uint KiloBytes
        {
            get
            {
                return Data[1];
            }
        }

        public uint MegaBytes
        {
            get
            {
                return Data[2];
            }
        }

        public uint GigaBytes
        {
            get
            {
                return Data[3];
            }
        }

        /// <summary>
        /// Normalizes the arguments by carrying each group's thousands into the next group up.
        /// Example: (1500, 999, 0, 0) gives 500 B with carry 1, then 999 + 1 = 1000 kB becomes 0
        /// with carry 1, then 1 MB, then 0 GB.
        /// </summary>
        public TDataVolume(uint aBytes, uint aKiloBytes, uint aMegaBytes, uint aGigaBytes)
        {
            mData = new uint[] { aBytes, aKiloBytes, aMegaBytes, aGigaBytes };

            // The carry comes from Math.Truncate on a floating-point division; for uint values
            // this equals integer division by 1000, since a double holds every uint exactly.
            double lCarry = 0;
            for (int i = 0; i < 4; ++i )
            {
                Data[i] += (uint)lCarry;

                // The gigabyte group is the last one and has nowhere to carry to, so it takes the
                // final carry without being reduced.
                if (i < 3)
                {
                    lCarry = Math.Truncate(Data[i] / 1000.0);
                    Data[i] %= 1000;
                }
            }
        }

        /// <summary>
        /// Adds group by group from bytes upward, passing the thousands of each sum to the next
        /// group; with normalized inputs each carry is 0 or 1. Example: 700 B + 500 B gives 1200,
        /// so the result is 200 B with 1 carried into kilobytes. The gigabyte groups are summed
        /// without reduction.
        /// </summary>
        public static TDataVolume operator +(TDataVolume aLhs, TDataVolume aRhs)
        {
            uint lCarry = 0;

            uint lBytes = (aRhs.Bytes + aLhs.Bytes + lCarry);
            lCarry = (uint)Math.Truncate(lBytes / 1000.0);
            lBytes %= 1000;

            uint lKiloBytes = (aRhs.KiloBytes + aLhs.KiloBytes + lCarry);
            lCarry = (uint)Math.Truncate(lKiloBytes / 1000.0);
            lKiloBytes %= 1000;

            uint lMegaBytes = (aRhs.MegaBytes + aLhs.MegaBytes + lCarry);
            lCarry = (uint)Math.Truncate(lMegaBytes / 1000.0);
            lMegaBytes %= 1000;

            uint lGigaBytes = (aRhs.GigaBytes + aLhs.GigaBytes + lCarry);

            return new TDataVolume(lBytes, lKiloBytes, lMegaBytes, lGigaBytes);
        }

        /// <summary>
        /// Saturating subtraction: when the right side is equal or larger, the result is zero
        /// rather than a negative amount, which uint groups cannot hold. Otherwise it subtracts
        /// group by group with borrowing.
        /// </summary>
        public static TDataVolume operator -(TDataVolume aLhs, TDataVolume aRhs)
        {
            if (aRhs >= aLhs)
            {
                return new TDataVolume(0, 0, 0, 0);
            }

            uint lBytes = 0;
            uint lKiloBytes = 0;
            uint lMegaBytes = 0;
            uint lGigaBytes = 0;

            uint lBorrow = 0;
            uint lSub = aRhs.Bytes + lBorrow;
            uint lMinu = aLhs.Bytes;
            lBorrow = 0;
            // Adds 1000 to the minuend until it covers the subtrahend, counting each step as a
            // borrow from the next group. With groups in 0–999 and an incoming borrow of at most
            // 1, this runs at most once. Example: 1 kB 200 B − 500 B: 500 > 200, so one borrow and
            // 1200 − 500 = 700 B; then kilobytes are 1 − (0 + 1) = 0, giving 700 B.
            while (lSub > lMinu)
            {
                ++lBorrow;
                lMinu += 1000;
            }
            lBytes = lMinu - lSub;

            // The borrow taken from this group is added to the amount subtracted from it, not
            // taken off the minuend.
            lSub = aRhs.KiloBytes + lBorrow;
            lMinu = aLhs.KiloBytes;
            lBorrow = 0;
            while (lSub > lMinu)
            {
                ++lBorrow;
                lMinu += 1000;
            }
            lKiloBytes = lMinu - lSub;

            lSub = aRhs.MegaBytes + lBorrow;
            lMinu = aLhs.MegaBytes;
            lBorrow = 0;
            while (lSub > lMinu)
            {
                ++lBorrow;
                lMinu += 1000;
            }
            lMegaBytes = lMinu - lSub;

            // Gigabytes take the last borrow directly. Because the left side is strictly larger,
            // either its gigabyte group exceeds the right one by at least the borrow of 1, or the
            // groups are equal and no borrow reaches here, so this difference is never negative.
            lGigaBytes = aLhs.GigaBytes - (aRhs.GigaBytes + lBorrow);

            return new TDataVolume(lBytes, lKiloBytes, lMegaBytes, lGigaBytes);
        }

        /// <summary>
        /// Compares from the gigabyte group down, and the first differing group decides. This
        /// matches comparing totals because every lower group is below 1000; equal values return
        /// false.
        /// </summary>
        public static bool operator >(TDataVolume aLhs, TDataVolume aRhs)
        {
            if (aLhs.GigaBytes > aRhs.GigaBytes)
            {
                return true;
            }

            if (aLhs.GigaBytes < aRhs.GigaBytes)
            {
                return false;
            }

            if (aLhs.MegaBytes > aRhs.MegaBytes)
            {
                return true;
            }

            if (aLhs.MegaBytes < aRhs.MegaBytes)
            {
                return false;
            }

            if (aLhs.KiloBytes > aRhs.KiloBytes)
            {
                return true;
            }

            if (aLhs.KiloBytes < aRhs.KiloBytes)
            {
                return false;
            }

            return aLhs.Bytes > aRhs.Bytes;
        }

        /// <summary>
        /// Mirror of operator &gt;, with the same group order; equal values return false.
        /// </summary>
        public static bool operator <(TDataVolume aLhs, TDataVolume aRhs)
        {
            if (aLhs.GigaBytes < aRhs.GigaBytes)
            {
                return true;
            }

            if (aLhs.GigaBytes > aRhs.GigaBytes)
            {
                return false;
            }

            if (aLhs.MegaBytes < aRhs.MegaBytes)
            {
                return true;
            }

            if (aLhs.MegaBytes > aRhs.MegaBytes)
            {
                return false;
            }

            if (aLhs.KiloBytes < aRhs.KiloBytes)
            {
                return true;
            }

            if (aLhs.KiloBytes > aRhs.KiloBytes)
            {
                return false;
            }

            return aLhs.Bytes < aRhs.Bytes;
        }

        /// <summary>
        /// The inclusive comparisons are built from == and the strict operators, so they return
        /// true for equal values and keep the same group order.
        /// </summary>
        public static bool operator >=(TDataVolume aLhs, TDataVolume aRhs)
        {
            return (aLhs == aRhs) || (aLhs > aRhs);
        }

        public static bool operator <=(TDataVolume aLhs, TDataVolume aRhs)
        {
            return (aLhs == aRhs) || (aLhs < aRhs);
        }

        /// <summary>
        /// Compares all four groups; given the normalized form, this is the same as comparing
        /// totals. A default instance equals one built from four zeros.
        /// </summary>
        public static bool operator ==(TDataVolume aLhs, TDataVolume aRhs)
        {
            return (aLhs.GigaBytes == aRhs.GigaBytes)
                && (aLhs.MegaBytes == aRhs.MegaBytes)
                && (aLhs.KiloBytes == aRhs.KiloBytes)
                && (aLhs.Bytes == aRhs.Bytes);
        }

        public static bool operator !=(TDataVolume aLhs, TDataVolume aRhs)
        {
            return (!(aLhs == aRhs));
        }

        /// <summary>
        /// Unboxes obj and compares it with ==. If obj is null or of another type, the cast throws
        /// and the exception is swallowed. ValueType.Equals then decides, and it returns false for
        /// null or a different type.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                TDataVolume lDataVolume = (TDataVolume)obj;
                return lDataVolume == this;
            }
            catch
            {   }

            return base.Equals(obj);
        }

        /// <summary>
        /// Rebuilds the total byte count in uint arithmetic, so equal values give equal hashes.
        /// Example: 0 GB 1 MB 2 kB 3 B gives ((0·1000 + 1)·1000 + 2)·1000 + 3 = 1,002,003.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)(((GigaBytes * 1000 + MegaBytes) * 1000 + KiloBytes) * 1000 + Bytes);
        }

        /// <summary>
        /// The default label sits among the cases, so KBps and any value outside the enum both
        /// return the kilobyte total.
        /// </summary>
        public double GetTotal(EBandwidthUnits aUnit)
        {
            switch (aUnit)
            {
            case EBandwidthUnits.Bps:
                return GetTotalB();

            default:
                return GetTotalKB();

            case EBandwidthUnits.MBps:
                return GetTotalMB();

            case EBandwidthUnits.GBps:
                return GetTotalGB();
            }
        }

        public double GetTotalB()
        {
            return GetTotal(0.0);
        }

        public double GetTotalKB()
        {
            return GetTotal(-1.0);
        }

        public double GetTotalMB()
        {
            return GetTotal(-2.0);
        }

        public double GetTotalGB()
        {
            return GetTotal(-3.0);
        }

        /// <summary>
        /// Sums each group weighted by a power of 1000, starting with 1000^aExp for bytes. aExp++
        /// is a post-increment, so kilobytes use aExp + 1, and so on. With aExp = -1: 2 kB 500 B
        /// gives 500·0.001 + 2·1 = 2.5.
        /// </summary>
        private double GetTotal(double aExp)
        {
            double lTotal = 0;

            for (int i = 0; i < 4; ++i)
            {
                lTotal += (Math.Pow(1000, aExp++) * Data[i]);
            }

            return lTotal;
        }

        /// <summary>
        /// Picks the smallest unit whose total is below 1000; bytes print as a whole number and
        /// larger units with two decimals in the current culture's format. Example: 1 kB 500 B is
        /// 1500 in bytes, so it falls through to 1.5 in kilobytes and prints "1.50 kB"; anything
        /// reaching 1000 MB prints in gigabytes.
        /// </summary>
        public override string ToString()
        {
            if (GetTotalB() < 1000.0)
            {
                return ((int)GetTotalB()).ToString() + " B";
            }

            if (GetTotalKB() < 1000.0)
            {
                return GetTotalKB().ToString("F2") + " kB";
            }

            if (GetTotalMB() < 1000.0)
            {
                return GetTotalMB().ToString("F2") + " MB";
            }

            return GetTotalGB().ToString("F2") + " GB";
        }

        /// <summary>
        /// Turns an amount in the given unit into groups ordered as the constructor expects, bytes
        /// first. Other units are multiplied by 1000 and passed one unit down until they reach the
        /// byte case. Example: 2.5 MB becomes 2500 kB, then 2,500,000 B, which splits into 0 GB, 2
        /// MB, 500 kB, 0 B.
        /// </summary>
        private static uint[] SplitTotal(double aTotal, EBandwidthUnits aTotalUnits)
        {
            uint lBytes = 0;
            uint lKiloBytes = 0;
            uint lMegaBytes = 0;
            uint lGigaBytes = 0;

            double lSplit;
            switch (aTotalUnits)
            {
                case EBandwidthUnits.Bps:
                    lSplit = Math.Pow(1000.0, 3.0);
                    lGigaBytes = (uint)Math.Truncate(aTotal / lSplit);
                    // % on doubles leaves the remainder below the current divisor for the next,
                    // smaller group.
                    aTotal %= lSplit;

                    lSplit = Math.Pow(1000.0, 2.0);
                    lMegaBytes = (uint)Math.Truncate(aTotal / lSplit);
                    aTotal %= lSplit;

                    lSplit = Math.Pow(1000.0, 1.0);
                    lKiloBytes = (uint)Math.Truncate(aTotal / lSplit);
                    aTotal %= lSplit;

                    // Any fraction of a byte left over is dropped by truncation.
                    lBytes = (uint)Math.Truncate(aTotal);
                    break;

                case EBandwidthUnits.KBps:
                    return (TDataVolume.SplitTotal(aTotal * 1000.0, EBandwidthUnits.Bps));

                case EBandwidthUnits.MBps:
                    return (TDataVolume.SplitTotal(aTotal * 1000.0, EBandwidthUnits.KBps));

                case EBandwidthUnits.GBps:
                    return (TDataVolume.SplitTotal(aTotal * 1000.0, EBandwidthUnits.MBps));
            }

            return new uint[] { lBytes, lKiloBytes, lMegaBytes, lGigaBytes };
        }
    }

    /// <summary>
    /// Bindable server configuration whose settings are dependency properties. Each property's
    /// static change callback casts the sender back to CServerSettings and hands off to an instance
    /// handler that raises PropertyChanged with the property's name.
    /// </summary>
    public class CServerSettings : DependencyObject, IEquatable<CServerSettings>, INotifyPropertyChanged
    {
        /// <summary>
        /// The PropertyMetadata default is a single list instance shared by every object that never
        /// sets Ports. The constructors assign fresh collections so instances do not share it; the
        /// same applies to StreamSources and Users.
        /// </summary>
        public static readonly DependencyProperty PortsProperty = DependencyProperty.Register(
            "Ports", typeof(List<ushort>), typeof(CServerSettings),
            new PropertyMetadata(new List<ushort>(), OnPortsChanged)
            );

        /// <summary>
        /// The selected indexes default to -1 here and for stream sources, while DefaultPortIndex
        /// defaults to 0. No index is compared with its list's length in this class.
        /// </summary>
        public static readonly DependencyProperty SelectedPortIndexProperty = DependencyProperty.Register(
            "SelectedPortIndex", typeof(int), typeof(CServerSettings),
            new PropertyMetadata(-1, OnSelectedPortIndexChanged)
            );

        public static readonly DependencyProperty DefaultPortIndexProperty = DependencyProperty.Register(
            "DefaultPortIndex", typeof(int), typeof(CServerSettings),
            new PropertyMetadata(0, OnDefaultPortIndexChanged)
            );

        public static readonly DependencyProperty StationNameProperty = DependencyProperty.Register(
            "StationName", typeof(string), typeof(CServerSettings),
            new PropertyMetadata(string.Empty, OnStationNameChanged)
            );

        public static readonly DependencyProperty StreamSourcesProperty = DependencyProperty.Register(
            "StreamSources", typeof(List<string>), typeof(CServerSettings),
            new PropertyMetadata(new List<string>(), OnStreamSourcesChanged)
            );

        public static readonly DependencyProperty SelectedStreamSourceIndexProperty = DependencyProperty.Register(
            "SelectedStreamSourceIndex", typeof(int), typeof(CServerSettings),
            new PropertyMetadata(-1, OnSelectedStreamSourceIndexChanged)
            );

        public static readonly DependencyProperty UACEnabledProperty = DependencyProperty.Register(
            "UACEnabled", typeof(bool), typeof(CServerSettings),
            new PropertyMetadata(false, OnUACEnabledChanged)
            );

        public static readonly DependencyProperty UsersProperty = DependencyProperty.Register(
            "Users", typeof(System.Collections.ObjectModel.ObservableCollection<CUserDesc>), typeof(CServerSettings),
            new PropertyMetadata(new System.Collections.ObjectModel.ObservableCollection<CUserDesc>(), OnUsersChanged)
            );



        /// <summary>
        /// The change callback runs only when the property gets a different value, here a different
        /// list reference. Adding to or removing from the list raises nothing, since List&lt;T&gt;
        /// reports no changes.
        /// </summary>
        public List<ushort> Ports
        {
            get
            {
                return (List<ushort>)GetValue(PortsProperty);
            }
            set
            {
                SetValue(PortsProperty, value);
            }
        }

        /// <summary>
        /// Casts the sender to CServerSettings and forwards to the instance handler; every property
        /// below repeats this pattern.
        /// </summary>
        private static void OnPortsChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((CServerSettings)aObj).OnPortsChanged(e);
        }

        private void OnPortsChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("Ports");
        }

        public int SelectedPortIndex
        {
            get
            {
                return (int)GetValue(SelectedPortIndexProperty);
            }
            set
            {
                SetValue(SelectedPortIndexProperty, value);
            }
        }

        private static void OnSelectedPortIndexChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((CServerSettings)aObj).OnSelectedPortIndexChanged(e);
        }

        private void OnSelectedPortIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("SelectedPortIndex");
        }

        public int DefaultPortIndex
        {
            get
            {
                return (int)GetValue(DefaultPortIndexProperty);
            }
            set
            {
                SetValue(DefaultPortIndexProperty, value);
            }
        }

        private static void OnDefaultPortIndexChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((CServerSettings)aObj).OnDefaultPortIndexChanged(e);
        }

        private void OnDefaultPortIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("DefaultPortIndex");
        }

        public string StationName
        {
            get
            {
                return (string)GetValue(StationNameProperty);
            }
            set
            {
                SetValue(StationNameProperty, value);
            }
        }

        private static void OnStationNameChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((CServerSettings)aObj).OnStationNameChanged(e);
        }

        private void OnStationNameChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("StationName");
        }

        public List<string> StreamSources
        {
            get
            {
                return (List<string>)GetValue(StreamSourcesProperty);
            }
            set
            {
                SetValue(StreamSourcesProperty, value);
            }
        }

        private static void OnStreamSourcesChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((CServerSettings)aObj).OnStreamSourcesChanged(e);
        }

        private void OnStreamSourcesChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("StreamSources");
        }

        public int SelectedStreamSourceIndex
        {
            get
            {
                return (int)GetValue(SelectedStreamSourceIndexProperty);
            }
            set
            {
                SetValue(SelectedStreamSourceIndexProperty, value);
            }
        }

        private static void OnSelectedStreamSourceIndexChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((CServerSettings)aObj).OnSelectedStreamSourceIndexChanged(e);
        }

        private void OnSelectedStreamSourceIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("SelectedStreamSourceIndex");
        }

        public bool UACEnabled
        {
            get
            {
                return (bool)GetValue(UACEnabledProperty);
            }
            set
            {
                SetValue(UACEnabledProperty, value);
            }
        }

        private static void OnUACEnabledChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((CServerSettings)aObj).OnUACEnabledChanged(e);
        }

        private void OnUACEnabledChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("UACEnabled");
        }

        /// <summary>
        /// Replacing the collection raises PropertyChanged for Users; changes inside the
        /// ObservableCollection are reported only through its own CollectionChanged event.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CUserDesc> Users
        {
            get
            {
                return (System.Collections.ObjectModel.ObservableCollection<CUserDesc>)GetValue(UsersProperty);
            }
            set
            {
                SetValue(UsersProperty, value);
            }
        }

        private static void OnUsersChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((CServerSettings)aObj).OnUsersChanged(e);
        }

        private void OnUsersChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("Users");
        }


        /// <summary>
        /// Raised by OnPropertyChanged after each dependency property change above.
        /// </summary>
        public virtual event PropertyChangedEventHandler PropertyChanged;



        /// <summary>
        /// Gives this instance its own empty collections in place of the shared metadata defaults.
        /// The scalar settings keep their registered defaults: port index -1, default port index 0,
        /// empty station name, UAC off.
        /// </summary>
        public CServerSettings()
        {
            Ports = new List<ushort>();
            StreamSources = new List<string>();
            Users = new System.Collections.ObjectModel.ObservableCollection<CUserDesc>();    
        }

        /// <summary>
        /// Copies the port, source and user sequences into new collections, so later changes to the
        /// caller's sequences do not reach these settings. The CUserDesc objects themselves are
        /// added by reference, and a null sequence makes the collection constructors throw
        /// ArgumentNullException.
        /// </summary>
        public CServerSettings(IEnumerable<ushort> aPorts, int aSelectedPortIdx, int aDefaultPortIdx, string aStationName, IEnumerable<string> aStreamSources, int aSelectedStreamSourceIdx, bool aUACEnabled, IEnumerable<CUserDesc> aUserList)
        {
            Ports = new List<ushort>(aPorts);
            SelectedPortIndex = aSelectedPortIdx;
            DefaultPortIndex = aDefaultPortIdx;
            StationName = aStationName;
            StreamSources = new List<string>(aStreamSources);
            SelectedStreamSourceIndex = aSelectedStreamSourceIdx;
            UACEnabled = aUACEnabled;

            Users = new System.Collections.ObjectModel.ObservableCollection<CUserDesc>(aUserList);
        }

        /// <summary>
        /// A null source yields empty collections and the registered defaults, the same state as
        /// the parameterless constructor.
        /// </summary>
        public CServerSettings(CServerSettings aOther)
        {
            if (aOther == null)
            {
                Ports = new List<ushort>();
                StreamSources = new List<string>();
                Users = new System.Collections.ObjectModel.ObservableCollection<CUserDesc>();
                return;
            }

            Ports = new List<ushort>(aOther.Ports);
            SelectedPortIndex = aOther.SelectedPortIndex;
            DefaultPortIndex = aOther.DefaultPortIndex;
            StationName = aOther.StationName;
            StreamSources = new List<string>(aOther.StreamSources);
            SelectedStreamSourceIndex = aOther.SelectedStreamSourceIndex;
            UACEnabled = aOther.UACEnabled;

            // Each user is rebuilt through CUserDesc's copying constructor, whereas the sequence
            // constructor adds the given objects themselves.
            Users = new System.Collections.ObjectModel.ObservableCollection<CUserDesc>();
            foreach (CUserDesc lUser in aOther.Users)
            {
                Users.Add(new CUserDesc(lUser));
            }
        }

        /// <summary>
        /// Lists are compared in order with SequenceEqual, so the same ports in a different order
        /// are not equal. Users are compared with CUserDesc's default equality comparer, so whether
        /// a copy made by the copying constructor compares equal depends on how CUserDesc defines
        /// equality.
        /// </summary>
        public bool Equals(CServerSettings aOther)
        {
            if (aOther == null)
            {
                return false;
            }

            return (System.Linq.Enumerable.SequenceEqual(Ports, aOther.Ports))
                && (SelectedPortIndex == aOther.SelectedPortIndex)
                && (DefaultPortIndex == aOther.DefaultPortIndex)
                && (StationName == aOther.StationName)
                && (System.Linq.Enumerable.SequenceEqual(StreamSources, aOther.StreamSources))
                && (SelectedStreamSourceIndex == aOther.SelectedStreamSourceIndex)
                && (UACEnabled == aOther.UACEnabled)
                && (System.Linq.Enumerable.SequenceEqual(Users, aOther.Users));
        }

        /// <summary>
        /// Raises PropertyChanged with this object as sender and the given property name; with no
        /// subscribers nothing happens.
        /// </summary>
        protected void OnPropertyChanged(string aName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(aName));
            }
        }
    }
}
