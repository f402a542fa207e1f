/*
 * Results of adding a favorite: success, a duplicate, or a rejected address or port.
 */
namespace HMI.Utils
{
	public enum AddNewFavoriteResult
	{
		OK,
		ALREADY_ADDED,
		INVALID_IPADDRESS, 
		INVALID_PORT
	}

}
