/*
 * Plain data carriers for the wafer map: a per-bin tally holding a bin code, its count, brush and
 * status, plus two event-argument types that each hand a read-only collection of selected dies to
 * their handlers.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media;

namespace BitWaferMap
{
    /// <summary>
    /// BIN 类型统计信息
    /// </summary>
    [DebuggerStepThrough]
    public class BinStat
    {
        public string BinCode { get; set; }
        public int Count { get; set; }
        public Brush Color { get; set; }
        public DieStatus Status { get; set; }
    }

    [DebuggerStepThrough]
    public class RequestColorForSelectedEventArgs : System.EventArgs
    {
        public IReadOnlyCollection<IDieInfo> SelectedDies { get; }
        /// <summary>
        /// The collection reference is kept exactly as passed in, so handlers see whatever
        /// collection the raiser supplied.
        /// </summary>
        public RequestColorForSelectedEventArgs(IReadOnlyCollection<IDieInfo> selected) => SelectedDies = selected;
    }

    [DebuggerStepThrough]
    public class SelectionChangedEventArgs : System.EventArgs
    {
        public IReadOnlyCollection<IDieInfo> SelectedDies { get; }
        public SelectionChangedEventArgs(IReadOnlyCollection<IDieInfo> selected) => SelectedDies = selected;
    }
}
