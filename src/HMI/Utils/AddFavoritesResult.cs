/*
 * Holds a success flag that derived outcomes set once, through the protected constructor.
 */
namespace HMI.Utils
{
    public abstract class AddFavoritesResult
    {
        public bool Success { get; private set; }

        protected AddFavoritesResult(bool success)
        {
            Success = success;
        }
    }
}
