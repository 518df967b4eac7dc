/*
 * Serves as a bindable view model for one progress row: property setters go through SetProperty,
 * which raises PropertyChanged only when a value actually changes. Assigning Value or Maximum
 * recomputes the Col1UI/Col2UI star widths, and assigning BytesTransferred or BytesMaximum
 * recomputes the bandwidth pair, so two grid columns can show the completed share against the
 * remaining share. CancelCommand cancels the token source handed to the constructor, and
 * IsTransferAction reports whether the action given there is anything other than Delete.
 */
using LibUtils;
using System;
using System.Collections.Generic;
using System.Threading;
using Xamarin.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Qualenix.Models
{
    public class ProgressEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Set once in the constructor and read only by IsTransferAction.
        /// </summary>
        private ProgressAction mProgressAction;

        public event PropertyChangedEventHandler PropertyChanged;

        public Command CancelCommand
        {
            get;
            set;
        }

        /// <summary>
        /// The token source is captured by the CancelCommand closure rather than kept in a field,
        /// and a null source makes the command do nothing. Cancel is skipped once cancellation was
        /// already requested, and any exception from it is logged and swallowed so the command
        /// never throws into the UI.
        /// </summary>
        public ProgressEntry(ProgressAction pAction, CancellationTokenSource pCancellationTokenSource)
        {
            mProgressAction = pAction;
            CancelCommand = new Command(() => {
                try
                {
                    if (pCancellationTokenSource != null && !pCancellationTokenSource.IsCancellationRequested)
                    {
                        pCancellationTokenSource.Cancel();
                    }
                }
                catch (Exception ex)
                {
                    MyDebug.WriteLine("EX-vdfvbgfb5gf:{0}", ex);
                }
            });
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the stored one under the
        /// default equality comparer; otherwise it stores the value, runs onChanged before
        /// notifying, and returns true. CallerMemberName fills propertyName with the calling
        /// property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "", Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            if (onChanged != null)
                onChanged();
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// These starting widths match what UpdateUI and UpdateUIBytesTransferred produce for an
        /// entry with no maximum: 1 star done against 100 stars remaining.
        /// </summary>
        private GridLength _Col1UI = new GridLength(1, GridUnitType.Star);
        private GridLength _Col2UI = new GridLength(100, GridUnitType.Star);
        private GridLength _Col1UIBandwidth = new GridLength(1, GridUnitType.Star);
        private GridLength _Col2UIBandwidth = new GridLength(100, GridUnitType.Star);

        private int _value;
        public int Value
        {
            get
            {
                return _value;
            }
            set
            {
                // UpdateUI runs even when SetProperty reports no change, so the columns are
                // recomputed on every assignment.
                SetProperty(ref _value, value);
                UpdateUI();
            }
        }

        private int _maximum;
        public int Maximum
        {
            get
            {
                return _maximum;
            }
            set
            {
                SetProperty(ref _maximum, value);
                UpdateUI();
            }
        }

        private long _bytesTransferred;
        public long BytesTransferred
        {
            get
            {
                return _bytesTransferred;
            }
            set
            {
                SetProperty(ref _bytesTransferred, value);
                UpdateUIBytesTransferred();
            }
        }

        private long _bytesMaximum;
        public long BytesMaximum
        {
            get
            {
                return _bytesMaximum;
            }
            set
            {
                SetProperty(ref _bytesMaximum, value);
                UpdateUIBytesTransferred();
            }
        }
                
        /// <summary>
        /// Turns Value/Maximum into whole percentages. Both operands are int, so the division
        /// truncates before the result becomes double: Value 1 of Maximum 3 gives 33 done and 66
        /// remaining, not 33.3 and 66.7. With Maximum 0 or less the 0/100 defaults are kept, which
        /// avoids a division by zero.
        /// </summary>
        private void UpdateUI()
        {
            double vDone = 0, vRemaining = 100;
            if (Maximum > 0)
            {
                vDone = Value * 100 / Maximum;
                vRemaining = (Maximum - Value) * 100 / Maximum;
            }
            // Each column keeps at least 1 star so neither collapses: 0% gives 1:100 and 100%
            // gives 100:1. A Value above Maximum makes vRemaining negative, and it is clamped to 1.
            Col1UI = new GridLength(Math.Max(1, vDone), GridUnitType.Star);
            Col2UI = new GridLength(Math.Max(1, vRemaining), GridUnitType.Star);
        }

        /// <summary>
        /// Applies the same split as UpdateUI to the byte counters, using long arithmetic. For
        /// example, 512 of 2048 bytes gives 25 stars done and 75 remaining.
        /// </summary>
        private void UpdateUIBytesTransferred()
        {
            double vDone = 0, vRemaining = 100;
            if (BytesMaximum > 0)
            {
                vDone = (BytesTransferred * 100 / BytesMaximum);
                vRemaining = ((BytesMaximum - BytesTransferred) * 100 / BytesMaximum);
            }
            Col1UIBandwidth = new GridLength(Math.Max(1, vDone), GridUnitType.Star);
            Col2UIBandwidth = new GridLength(Math.Max(1, vRemaining), GridUnitType.Star);
        }

        /// <summary>
        /// Within this class, Col1UI and Col2UI are written only by UpdateUI. A Star GridLength
        /// sizes a column in proportion to the other star columns, so the pair divides the width
        /// into done and remaining.
        /// </summary>
        public GridLength Col1UI 
        {
            get
            {
                return _Col1UI;
            }
            set
            {
                SetProperty(ref _Col1UI, value);
            }
        }

        public GridLength Col2UI
        {
            get
            {
                return _Col2UI;
            }
            set
            {
                SetProperty(ref _Col2UI, value);
            }
        }

        /// <summary>
        /// Within this class, the bandwidth pair is written only by UpdateUIBytesTransferred.
        /// </summary>
        public GridLength Col1UIBandwidth
        {
            get
            {
                return _Col1UIBandwidth;
            }
            set
            {
                SetProperty(ref _Col1UIBandwidth, value);
            }
        }

        public GridLength Col2UIBandwidth
        {
            get
            {
                return _Col2UIBandwidth;
            }
            set
            {
                SetProperty(ref _Col2UIBandwidth, value);
            }
        }

        private float _speed;
        public float Speed
        {
            get
            {
                return _speed;
            }
            set
            {
                SetProperty(ref _speed, value);
            }
        }

        private string _timeRemaining;
        public string TimeRemaining
        {
            get
            {
                return _timeRemaining;
            }
            set
            {
                SetProperty(ref _timeRemaining, value);
            }
        }

        private FileSystemEntry _entry;
        public FileSystemEntry Entry
        {
            get
            {
                return _entry;
            }
            set
            {
                SetProperty(ref _entry, value);
            }
        }

        /// <summary>
        /// False only when the entry was created with ProgressAction.Delete. The value comes from
        /// the constructor argument and never raises PropertyChanged.
        /// </summary>
        public bool IsTransferAction
        {
            get
            {
                return mProgressAction != ProgressAction.Delete;
            }
        }
    }
}
