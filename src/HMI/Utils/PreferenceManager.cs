/*
 * Keeps preferences in a static string-keyed dictionary that is read from a binary file in the
 * private application folder and written back by Save. Subclasses check the loaded contents in
 * ValidateDictionary; load and save failures are only traced.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace HMI.Utils
{
	public abstract class PreferenceManager
	{
		/// <summary>
		/// Static, so each construction of any subclass replaces the shared dictionary with a fresh
		/// load from disk.
		/// </summary>
		protected static Dictionary<string, object> prefs;

		private static string prefFilePath = Util.GetPrivateApplicationFolder() + "/prefs.bin";

		protected abstract void ValidateDictionary();

		protected PreferenceManager()
		{
			prefs = Load();
			// Runs after Load, so the subclass sees the file's contents, or an empty dictionary
			// when the file is absent or unreadable.
			ValidateDictionary();
		}

		protected void Save()
		{
			lock( prefs )
			{
				try
				{
					using( var io = File.Create( prefFilePath ) )
					{
						var binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
						binFormatter.Serialize( io, prefs);
						io.Close();
					}
				}
				catch( Exception e )
				{
					Trace.Debug( "Save preferences fail: " + e.Message );
				}
			}
		}

		protected Dictionary<string, object> Load()
		{
			Dictionary<string, object> dict = null;
			if( File.Exists( prefFilePath ) )
			{
				try
				{
					using( var instream = File.OpenRead( prefFilePath ) )
					{
						var binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
						// a stored Dictionary<string, object> also names its pairs and its key comparer
						binFormatter.Binder = new StoredTypesBinder( typeof(Dictionary<string, object>), typeof(KeyValuePair<string, object>),
							Type.GetType( "System.Collections.Generic.GenericEqualityComparer`1[[System.String]]" ) );
						dict = binFormatter.Deserialize( instream ) as Dictionary<string, object>;
						instream.Close();
					}
				}
				catch( Exception e )
				{
					Trace.Debug( "Load preferences fail: " + e.Message );
				}
			}

			if( dict == null )
				dict = new Dictionary<string, object>();
			
			return dict;
		}
	}
}
