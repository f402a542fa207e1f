/*
 * Pairs a comparable priority key with a value, both set by the constructor.
 */
using System;

namespace HMI.Utils
{
	/// <typeparam name="K">Clé</typeparam>
	/// <typeparam name="V">Valeur</typeparam>
	public class PriorityNode<K,V> where K:IComparable<K>
	{
		/// <summary>
		/// Public and writable, so the priority can change after construction.
		/// </summary>
		public K Key;
	    public V Value;	
		
		public PriorityNode (K k, V v)
		{
			Key = k;
			Value = v;
		}
	}
}
