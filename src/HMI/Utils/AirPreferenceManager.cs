/*
 * Holds the application's boolean settings in the base manager's shared prefs dictionary, behind
 * one shared instance. ValidateDictionary strips every key not in validKeys and adds each missing
 * key with its default. Once it has run, every property getter can cast its entry straight to
 * bool. Each setter writes the dictionary and calls Save at once, so each change is saved on its
 * own.
 */
using System;
using System.Collections.Generic;

using System.Linq;

namespace HMI.Utils
{
	using Android.OS;
	using Android.Content;
	using Android.App;

	public class AirPreferenceManager : PreferenceManager
	{
        private const string PREFS_SHOW_DIAGNOSIS = "ZallanexHMIShowDiagnosis";
        private const string PREFS_TOUCH_FEEDBACK = "ZallanexHMITouchFeedback";
        private const string PREFS_BEEP_WHEN_TOUCH = "ZallanexHMIBeepWhenTouch";
        private const string PREFS_WAKE_LOCK = "ZallanexHMIWakeLock";
        private const string PREFS_ENABLE_VIEW_ONLY = "ZallanexHMIEnableViewOnly";
        private const string PREFS_ZOOM_CONTROLLER = "ZallanexHMIZoomController";
        private const string PREFS_AGREE_PRIVACY = "ZallanexHMIAgreePrivacy";

        /// <summary>
        /// ValidateDictionary deletes any key not in this array, so a new setting needs its key
        /// here as well as a default below, or it is removed on each validation.
        /// </summary>
        private static string[] validKeys = new string[]
        {
            PREFS_SHOW_DIAGNOSIS,
            PREFS_TOUCH_FEEDBACK,
            PREFS_BEEP_WHEN_TOUCH,
            PREFS_WAKE_LOCK,
            PREFS_ENABLE_VIEW_ONLY,
            PREFS_ZOOM_CONTROLLER,
            PREFS_AGREE_PRIVACY
        };

        #region Singleton Implementation
        private static AirPreferenceManager instance = null;
        private static object instanceLock = new object();

        /// <summary>
        /// Instance builds the manager once under a lock and hands the same object to every later
        /// caller.
        /// </summary>
        public static AirPreferenceManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new AirPreferenceManager();
                    return instance;
                }
            }
        }

        private AirPreferenceManager()
		{
			// Constructor only used in Singleton, above
		}
		#endregion Singleton Implementation

		#region Persistence
		protected override void ValidateDictionary()
		{
			// Keys are copied into an array first, so entries can be removed inside the loop
			// without altering the collection being iterated.
			string[] originalKeys = PreferenceManager.prefs.Keys.ToArray();
			foreach(var key in originalKeys)
			{
				if (!validKeys.Contains(key))
					PreferenceManager.prefs.Remove(key);
			}

            // Existing values are kept; only missing keys get defaults, where touch feedback
            // starts on and every other setting starts off.
            if (!PreferenceManager.prefs.ContainsKey(PREFS_SHOW_DIAGNOSIS))
                PreferenceManager.prefs.Add(PREFS_SHOW_DIAGNOSIS, false);
            if (!PreferenceManager.prefs.ContainsKey(PREFS_TOUCH_FEEDBACK))
                PreferenceManager.prefs.Add(PREFS_TOUCH_FEEDBACK, true);
            if (!PreferenceManager.prefs.ContainsKey(PREFS_BEEP_WHEN_TOUCH))
                PreferenceManager.prefs.Add(PREFS_BEEP_WHEN_TOUCH, false);
            if (!PreferenceManager.prefs.ContainsKey(PREFS_WAKE_LOCK))
                PreferenceManager.prefs.Add(PREFS_WAKE_LOCK, false);
            if (!PreferenceManager.prefs.ContainsKey(PREFS_ENABLE_VIEW_ONLY))
                PreferenceManager.prefs.Add(PREFS_ENABLE_VIEW_ONLY, false);
            if (!PreferenceManager.prefs.ContainsKey(PREFS_ZOOM_CONTROLLER))
                PreferenceManager.prefs.Add(PREFS_ZOOM_CONTROLLER, false);

			// The privacy agreement counts as not given until AgreePrivacy is set.
			if (!PreferenceManager.prefs.ContainsKey (PREFS_AGREE_PRIVACY))
				PreferenceManager.prefs.Add (PREFS_AGREE_PRIVACY, false);
		}

		public bool ViewOnlyEnabled
		{
			// The getter casts the stored object to bool, so a non-bool value under this key would
			// throw InvalidCastException.
			get { return (bool)PreferenceManager.prefs[PREFS_ENABLE_VIEW_ONLY]; }
			// Every setter saves immediately, so setting several properties in a row saves several
			// times.
			set { PreferenceManager.prefs[PREFS_ENABLE_VIEW_ONLY] = value; Save (); }
		}

        public bool ShowDiagnosis
        {
            get { return (bool)PreferenceManager.prefs[PREFS_SHOW_DIAGNOSIS]; }
            set { PreferenceManager.prefs[PREFS_SHOW_DIAGNOSIS] = value; Save(); }
        }

        public bool TouchFeedback
        {
            get { return (bool)PreferenceManager.prefs[PREFS_TOUCH_FEEDBACK]; }
            set { PreferenceManager.prefs[PREFS_TOUCH_FEEDBACK] = value; Save(); }
        }

        public bool WakeLock
        {
            get { return (bool)PreferenceManager.prefs[PREFS_WAKE_LOCK]; }
            set { PreferenceManager.prefs[PREFS_WAKE_LOCK] = value; Save(); }
        }

        public bool BeepWhenTouch
        {
            get { return (bool)PreferenceManager.prefs[PREFS_BEEP_WHEN_TOUCH]; }
            set { PreferenceManager.prefs[PREFS_BEEP_WHEN_TOUCH] = value; Save(); }
        }

        public bool ZoomController
        {
            get { return (bool)PreferenceManager.prefs[PREFS_ZOOM_CONTROLLER]; }
            set { PreferenceManager.prefs[PREFS_ZOOM_CONTROLLER] = value; Save(); }
        }

		public bool AgreePrivacy
		{
			get { return (bool)PreferenceManager.prefs[PREFS_AGREE_PRIVACY]; }
			set { PreferenceManager.prefs[PREFS_AGREE_PRIVACY] = value; Save (); }
		}

		#endregion
	}
}
