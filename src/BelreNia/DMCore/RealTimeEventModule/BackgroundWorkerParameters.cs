/*
 * Carries one event's string key-value data together with two flags as a single object; all three
 * values are set once in the constructor and afterwards can only be read through the getter
 * properties.
 */
using System;
using System.Collections.Generic;

namespace BelreNia.DMCore.RealTimeEventModule
{
    internal sealed class BackgroundWorkerParameters
    {
        #region Data Members

        private Dictionary<String, String> _eventData;
        private Boolean _formatData;
        private Boolean _useNewFormat;
        #endregion

        #region Properties

        public Dictionary<String, String> EventData
        {
            get { return _eventData; }
        }

        public Boolean FormatData
        {
            get { return _formatData; }
        }

        public Boolean UseNewFormat
        {
            get { return _useNewFormat; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// No argument is checked, so a null dictionary is stored as given; the dictionary is kept
        /// by reference, so later changes the caller makes to it show through EventData.
        /// </summary>
        public BackgroundWorkerParameters(Dictionary<String, String> eventData, 
                                          Boolean formatData, Boolean useNewFormat)
        {
            _eventData = eventData;
            _formatData = formatData;
            _useNewFormat = useNewFormat;
        }
        #endregion
    }
}
