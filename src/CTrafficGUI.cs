/*
 * Turns bandwidth reports from Program.NetClient into output and input rates, shows them in text
 * boxes and appends them as series 0 and 1 of mGraph, rescaling the graph's range and labels to
 * fit. The event handlers share the rates, the last report and its arrival time. A Connected event
 * clears these, so the next report becomes a fresh reference. Changing BandwidthUnits converts the
 * stored rates and visible graph values by powers of 1000.
 */
using System;
using System.Linq;
using System.Windows;

namespace VelroZa
{
	public partial class CTrafficGUI : System.Windows.Controls.UserControl
	{
        #region Dependency Properties

        public static readonly DependencyProperty BandwidthUnitsProperty = DependencyProperty.Register("BandwidthUnits", typeof(EBandwidthUnits), typeof(SettingsWindow), new PropertyMetadata(EBandwidthUnits.KBps, OnBandwidthUnitsChanged));

		private static void OnBandwidthUnitsChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
		{
			((CTrafficGUI)aObj).OnBandwidthUnitsChanged(e);
		}
		private void OnBandwidthUnitsChanged(DependencyPropertyChangedEventArgs e)
		{
			EBandwidthUnits lOldUnit = (EBandwidthUnits)e.OldValue;
			EBandwidthUnits lNewUnit = (EBandwidthUnits)e.NewValue;

			// Each step between the unit integer values is a factor of 1000: an old value one
			// above the new gives 1000, so 2.5 becomes 2500, and the reverse gives 1/1000.
			int lUnitDiff = (int)lOldUnit - (int)lNewUnit;

			//remap graph datas to the new units
			double lScaleFactor = Math.Pow(1000, lUnitDiff);

			foreach (DataSerieInfo lInfo in mGraph.DataSeries)
			{
				double[] lDataValues = mGraph.GetDataSerieVisibleValues(lInfo);
				double[] lNewValues = lDataValues.Select(aValue => aValue * lScaleFactor).ToArray();
				mGraph.SetDataSerieVisibleValues(lInfo, lNewValues);
			}
			// Stored rates are converted too, so label refreshes and later graph points stay in
			// the same unit as the existing data.
			m_OutputRate *= lScaleFactor;
			m_InputRate *= lScaleFactor;

			ResetServerInfoLabels();
		}

		private EBandwidthUnits BandwidthUnits
		{
			get
			{
				return (EBandwidthUnits)GetValue(BandwidthUnitsProperty);
			}
			set
			{
				SetValue(BandwidthUnitsProperty, value);
			}
		}
		#endregion

		public CTrafficGUI()
		{
			InitializeComponent();
		}

		/// <summary>
		///	# true: pripojí event handlery k networking client-u
		///	# false: odpojí event handlery od networking client-a
		/// </summary>
		internal void SetupEventHandlers(bool aEnable)
		{
			if (aEnable)
			{
				Program.NetClient.BandwidthInfoReceived += OnBandwidthInfoReceived;
				Program.NetClient.Connected += OnConnected;
			}
			else
			{
				Program.NetClient.BandwidthInfoReceived -= OnBandwidthInfoReceived;
				Program.NetClient.Connected -= OnConnected;
			}
		}

		/// <summary>
		///	# nastaví odpovedajúce hodnoty textového boxu z atribútu m_OutputRate, m_InputRate, m_LastBandwithInfo.VolumeSent, m_LastBandwithInfo.VolumeRecv, 
		/// </summary>
		private void ResetServerInfoLabels()
		{
			mOutputRateTB.Text = m_OutputRate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ' ' + BandwidthUnit2Str(BandwidthUnits);
			mInputRateTB.Text = m_InputRate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ' ' + BandwidthUnit2Str(BandwidthUnits);

			mOutputVolumeTB.Text = m_LastBandwithInfo.VolumeSent.ToString();
			mInputVolumeTB.Text = m_LastBandwithInfo.VolumeRecv.ToString();

			// Uptime under one minute shows "-:-"; otherwise hours and minutes, prefixed with days
			// when present, e.g. 1 day 2 h 5 m gives "1d 2h:5m".
			if (m_ConnectionUptime.Minutes > 0 || m_ConnectionUptime.Hours > 0 || m_ConnectionUptime.Days > 0)
			{
				mUptimeTB.Text = m_ConnectionUptime.Hours.ToString() + "h:" + m_ConnectionUptime.Minutes.ToString() + "m";
				if (m_ConnectionUptime.Days > 0)
					mUptimeTB.Text = m_ConnectionUptime.Days.ToString() + "d " + mUptimeTB.Text;
			}
			else
			{
				mUptimeTB.Text = "-:-";
			}
		}

		private double m_OutputRate, m_InputRate;
		private TServerInfo m_LastBandwithInfo;
		/// <summary>
		/// DateTime.MinValue marks that no reference report has been stored since startup or the
		/// last connect.
		/// </summary>
		private DateTime m_LastBandwidthInfoDate = DateTime.MinValue;
		private TimeSpan m_ConnectionUptime = TimeSpan.FromMilliseconds(0);
		/// <summary>
		/// Set by the first report, so the next accepted report only refreshes the reference
		/// instead of producing a rate.
		/// </summary>
		private bool m_FirstBWInfo;

		/// <summary>
		///	# Nastaví najväčšiu hodnotu grafu podľa najväčšej zobrazenej hodnoty dát
		/// </summary>
		private void AdjustGraphScale()
		{
			// Peak of the visible values across all series; a series with no visible values
			// contributes VerticalMin.
			double lMaxDataValue = mGraph.DataSeries.Select(aDataSerieInfo => 
			{
				double lMaxSerieValue = mGraph.VerticalMin;
				double[] lSerieValues = mGraph.GetDataSerieVisibleValues(aDataSerieInfo);
				if (lSerieValues.Length > 0)
					lMaxSerieValue = lSerieValues.Max();

				return lMaxSerieValue;
			}).Max();
			if (double.IsInfinity(lMaxDataValue) || double.IsNaN(lMaxDataValue))
				return;
			// Peaks below the label count, or below 1, leave the scale unchanged.
			if (lMaxDataValue < Math.Max(1, mGraph.VerticalLabels.Count))
				return;

			double lNewMax = mGraph.VerticalMax;
			double lMinRelativeHeight = mGraph.VerticalMin + mGraph.VerticalSize * 0.4;
			// Rescale to twice the peak when data overflows the top or stays under 40% of the
			// height above VerticalMin.
			if (lMaxDataValue > mGraph.VerticalMax || lMaxDataValue < lMinRelativeHeight)
				lNewMax = lMaxDataValue * 2;

			if (lNewMax != mGraph.VerticalMax)
			{
				double lIntervals = mGraph.VerticalLabels.Count - 1;
				// Rounds up to a whole-number step per label interval, e.g. 5 labels give 4
				// intervals, and a peak of 131 gives 262, a step of 66 and a max of 264.
				double lNewStep = Math.Ceiling(lNewMax / lIntervals);
				lNewMax = lNewStep * lIntervals;
				double lNewRelativeHeight = lNewMax - mGraph.VerticalMin;

				if (lNewRelativeHeight == 0)
					return;//trvala chyba, nieje mozne upravit pomer graf/hodnoty v grafe. 

				// When growing, the grid step is widened before the range; when shrinking, the
				// range is narrowed first, so the graph never pairs the larger range with the
				// smaller step.
				if (lNewRelativeHeight > mGraph.VerticalSize)
				{
					mGraph.BackgroundGridVerticalStep = lNewRelativeHeight / lIntervals;
					mGraph.VerticalMax = lNewMax;
				}
				else
				{
					mGraph.VerticalMax = lNewMax;
					mGraph.BackgroundGridVerticalStep = lNewRelativeHeight / lIntervals;
				}

				string lUnitStr = BandwidthUnit2Str(BandwidthUnits);
				for (int i = 0; i < mGraph.VerticalLabels.Count; i++)
				{
					var lLabelInfo = mGraph.VerticalLabels[i];
					// Labels count from zero in grid steps, not from VerticalMin.
					lLabelInfo.Value = mGraph.BackgroundGridVerticalStep * i;
					lLabelInfo.Text = lLabelInfo.Value.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + ' ' + lUnitStr ;
					mGraph.VerticalLabels[i] = lLabelInfo;
				}
			}
		}

		/// <summary>
		///	# v mGraph vymaže dáta všetkých sérií
		///	# nastaví m_LastBandwidthInfoDate na DateTime.MinValue a vynuluje posledné info a rýchlosti
		/// </summary>
		void OnConnected(Object sender, EventArgs args)
		{
			mGraph.ClearAllDataSeriesData();
			// Resetting the date makes the next report a new reference, so counters from the
			// previous connection are never subtracted from new ones.
			m_LastBandwidthInfoDate = DateTime.MinValue;

			m_LastBandwithInfo = new TServerInfo();
			m_OutputRate = 0;
			m_InputRate = 0;
			ResetServerInfoLabels();
		}

		/// <summary>
		///	# Prvá informácia od servera len uloží referenčné hodnoty, rýchlosti sú nastavené na 0.
		///	# Ďalšie informácie (aspoň 200 ms od predošlej) vypočítajú rýchlosti, pridajú ich do mGraph a upravia mierku grafu.
		/// </summary>
		void OnBandwidthInfoReceived(TServerInfo aInfo)
		{
			//UPTIME
			try
			{
				// Uptime is taken from every report, even from those the 200 ms check later
				// ignores.
				m_ConnectionUptime = TimeSpan.FromMilliseconds(Convert.ToDouble(aInfo.Uptime));
			}
			catch(OverflowException)
			{
				//may happen if the server sends gargabe
				m_ConnectionUptime = TimeSpan.FromMilliseconds(0);
			}

			if (m_LastBandwidthInfoDate == DateTime.MinValue)
			{
				m_OutputRate = 0;
				m_InputRate = 0;
				m_LastBandwithInfo = aInfo;
				m_FirstBWInfo = true;
				m_LastBandwidthInfoDate = DateTime.Now;
			}
			else
			{
				//calculate last information interval and bandwidth used
				TimeSpan lSpan = DateTime.Now - m_LastBandwidthInfoDate;
				// Reports within 200 ms of the last accepted one are dropped, which keeps the
				// division by elapsed seconds away from tiny intervals.
				if (lSpan.TotalMilliseconds > 200)
				{
					TDataVolume lOutputVolume = aInfo.VolumeSent - m_LastBandwithInfo.VolumeSent;
					TDataVolume lInputVolume = aInfo.VolumeRecv - m_LastBandwithInfo.VolumeRecv;

					double lOutputVolumeInUnits = lOutputVolume.GetTotal(BandwidthUnits);
					double lInputVolumeInUnits = lInputVolume.GetTotal(BandwidthUnits);

					// Rates begin with the third report; e.g. 500 units more sent over 2 s gives
					// an output rate of 250.
					if (!m_FirstBWInfo)
					{
						m_OutputRate = lOutputVolumeInUnits / lSpan.TotalSeconds;
						m_InputRate = lInputVolumeInUnits / lSpan.TotalSeconds;
						mGraph.AddDataSerieData(0, m_OutputRate);
						mGraph.AddDataSerieData(1, m_InputRate);
					}

					m_LastBandwithInfo = aInfo;
					ResetServerInfoLabels();
					AdjustGraphScale();
					m_FirstBWInfo = false;
					m_LastBandwidthInfoDate = DateTime.Now;
				}
			}
		}

		/// <summary>
		///	# Metóda vráti reťazec jednotky rýchlosti prenosu
		/// </summary>
		private static String BandwidthUnit2Str(EBandwidthUnits aUnit)
		{
			// Bps, MBps and GBps have their own strings; KBps and any other value fall back to
			// kB/s.
			switch (aUnit)
			{
				case EBandwidthUnits.Bps:
					return "B/s";
				case EBandwidthUnits.MBps:
					return "MB/s";
				case EBandwidthUnits.GBps:
					return "GB/s";
			}
			return "kB/s";
		}

		/// <summary>
		///	# metóda vráti správny reťazec formátu bandwidth volúmenu nasledujúcej hodnoty argumentu unity
		/// </summary>
		private static string BandwidthUnit2VolumeStr(EBandwidthUnits aUnit)
		{
			switch (aUnit)
			{
				case EBandwidthUnits.Bps:
					return "B";
				case EBandwidthUnits.KBps:
					return "KB";
				case EBandwidthUnits.MBps:
					return "MB";
				case EBandwidthUnits.GBps:
					return "GB";
				default:
					return "KB";
			}
		}
	}
}
