/*
 * Every access locks the container instance itself, so outside locks on it also block access.
 */
namespace HMI.Utils;

public class Locktainer<T>
{
	private T _value;

	public T Value
	{
		get
		{
			lock (this)
			{
				return _value;
			}
		}
		set
		{
			lock (this)
			{
				_value = value;
			}
		}
	}

	/// <summary>
	/// The value starts as default(T).
	/// </summary>
	public Locktainer()
	{
	}

	public Locktainer(T init)
	{
		_value = init;
	}
}
