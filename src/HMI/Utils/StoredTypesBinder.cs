using System;
using System.Runtime.Serialization;

namespace HMI.Utils
{
	/// <summary>
	/// Lets BinaryFormatter build only the types that the app stores: those given and this
	/// library's own. Any other type named in a file is refused before an object of it exists.
	/// </summary>
	internal class StoredTypesBinder : SerializationBinder
	{
		private readonly Type[] storedTypes;

		public StoredTypesBinder(params Type[] storedTypes)
		{
			this.storedTypes = storedTypes;
		}

		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type = Type.GetType(typeName + ", " + assemblyName);
			if (type == null || (type.Assembly != typeof(StoredTypesBinder).Assembly && Array.IndexOf(storedTypes, type) < 0))
				throw new SerializationException("Not a type the app stores: " + typeName);
			return type;
		}
	}
}
