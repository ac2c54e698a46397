using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;


partial class ProgressTracker
{
    public delegate void ProgressCallback(int progressVal);

}


/// <summary>
/// ProgressTracker reports the progress with the ProgressChanged event and supports named progress regions.
/// </summary>
partial class ProgressTracker
{
    // progress threshold that triggers the next refershing
    private int _threshold;
    private ProgressRegion _mainRegion;
    private Dictionary<string, ProgressRegion> _progressRegions;
    private int _lastProgress; // -1 => the last progress hasn't yet been refreshed, > -1 => the last progress
    private ProgressRegion _progressRegion;

    /// <summary>
    /// recommended minimum progress refresh interval is 5%
    /// </summary>
    public int ReportThreshold
    {
        get { return _threshold; }
        set { _threshold = value; }
    }

    public bool IsListening
    {
        get { return _hasListeners; }
        private set { _hasListeners = value; }
    }

    public object UserState
    {
        get { return _userState; }
        set { _userState = value; }
    }

    public event ProgressChangedEventHandler ProgressChanged
    {
        add
        {
            ProgressChangedEvent += value;
            IsListening = true;
        }
        remove
        {
            ProgressChangedEvent -= value;
            // Listening ends once the last handler is removed, which turns every Report call into
            // a no-op.
            if (ProgressChangedEvent == null || ProgressChangedEvent.GetInvocationList().Length == 0)
                IsListening = false;
        }
    }

    public ProgressTracker()
    {
        _threshold = 5; // sets up the ReportThreshold
        // -1 means nothing has been reported yet, so the next 0 is always raised.
        _lastProgress = -1;

        _mainRegion = new ProgressRegion();
        _mainRegion.Name = "Default";
        _mainRegion.MinValue = 0;
        _mainRegion.MaxValue = 100;
    }

    /// <summary>
    /// start and end must be between 0 and 100 (i.e. used as percent). Note that
    /// this will overwrite any existing region with the same name.
    /// </summary>
    public void AddRegion(string RegionName, int start, int end)
    {

        if (_progressRegions == null)
            _progressRegions = new Dictionary<string, ProgressRegion>();

        ProgressRegion newRegion = new ProgressRegion();

        newRegion.Name = RegionName;
        newRegion.MinValue = start;
        newRegion.MaxValue = end;
        // Indexer assignment replaces a region of the same name instead of throwing.
        _progressRegions[RegionName] = newRegion;
    }

    public void ClearRegions()
    {
        // This also drops the current region, so reports with an empty region name fall back to
        // the main 0–100 region.
        _progressRegions = null;
        _progressRegion = null;
    }

    public void SetCurrentRegion(string RegionName)
    {
        _progressRegion = GetProgressRegion(RegionName);
    }

    public void ReportPercent(int progressVal)
    {
        RaiseProgress(null, progressVal, null, string.Empty);
    }

    public void ReportPercentWithState(int progressVal, object userSate)
    {
        RaiseProgress(null, progressVal, userSate, string.Empty);
    }

    public void ReportPercentFromSender(object sender, int progressVal, object userSate)
    {
        RaiseProgress(sender, progressVal, userSate, string.Empty);
    }

    public void ReportRegionPercent(int progressVal, string RegionName)
    {
        RaiseProgress(null, progressVal, null, RegionName);
    }

    public void ReportRegionPercentWithState(int progressVal, object userSate, string RegionName)
    {
        RaiseProgress(null, progressVal, userSate, RegionName);
    }

    // an empty RegionName uses the current region (SetCurrentRegion, SelectStartRegion), else the main (0-100) region
    public void RaiseProgress(object sender, int progressVal, object userSate, string RegionName)
    {

        // With no handlers the call returns before any region lookup, so a region name that was
        // never added does not throw here.
        if (IsListening == false)
            return;

        ProgressRegion region;

        if (string.IsNullOrEmpty(RegionName))
            region = _progressRegion ?? _mainRegion;
        else
            region = GetProgressRegion(RegionName);

        _useProgressRegion(sender, progressVal, userSate, region);
    }

    public void ReportComplete()
    {
        RaiseProgress(null, 100, null, string.Empty);
    }

    public void ReportCompleteFromSender(object sender)
    {
        RaiseProgress(sender, 100, null, string.Empty);
    }

    public void ReportRegionComplete(string RegionName)
    {
        RaiseProgress(null, 100, null, RegionName);
    }

    public void ReportRegionCompleteFromSender(object sender, string RegionName)
    {
        RaiseProgress(sender, 100, null, RegionName);
    }

    public void ReportRegionCompleteWithState(object sender, object userState, string RegionName)
    {
        RaiseProgress(sender, 100, userState, RegionName);
    }

    public void SelectStartRegion()
    {
        _lastProgress = -1; // forces a refresh

        // Picks the first region that starts at 0. If regions exist but none starts at 0, the
        // current region is left unchanged.
        if (_progressRegions != null && _progressRegions.Count > 0)
        {
            foreach (ProgressRegion r in _progressRegions.Values)
            {
                if (r.MinValue == 0)
                {
                    _progressRegion = r;
                    return;
                }
            }
        }
        else
        {
            _progressRegion = _mainRegion;
        }
    }

    // private helpers

    /// <summary>
    /// will actually update the ProgressChanged event. Note that this compacts the progress to between 0 and 100.
    /// </summary>
    /// <param name="progressVal">should be between 0 and 100</param>
    private void _useProgressRegion(object sender, int progressVal, object userState, ProgressRegion region)
    {
        if (region == null)
            return;

        // An event fires only when the mapped value has moved at least ReportThreshold points
        // since the last event, is the first 0 after a reset, or first reaches 100. Example with
        // threshold 5 and last value 10: 13 is dropped and 15 is raised.
        int newProgress = region.ToRegionValue(progressVal);

        // note that we will always update if the normal progress region values are set to
        // the defaults or reset (or -1 == reset, 0 == start)
        if (Math.Abs(newProgress - (int)_lastProgress) >= this.ReportThreshold
            || (newProgress == 0 && _lastProgress == -1)
            || (newProgress == 100 && _lastProgress < 100))
        {
            _lastProgress = newProgress;
            if (ProgressChangedEvent != null)
                ProgressChangedEvent(sender, new ProgressChangedEventArgs(newProgress, userState));
        }
    }

    private ProgressRegion GetProgressRegion(string name)
    {
        // When listeners exist, an unknown region name throws, and SetCurrentRegion throws for one
        // as well.
        if (_progressRegions == null || _progressRegions.ContainsKey(name) == false)
            throw new Exception(string.Format("Progress region '{0}' is not defined. Call AddProgressRegion before using this region", name));

        return _progressRegions[name];
    }
}


partial class ProgressTracker
{
    private bool _hasListeners;
    private object _userState;
    private event ProgressChangedEventHandler ProgressChangedEvent;
}
