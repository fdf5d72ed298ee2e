/*
 * Declares a start-stop poller; Start takes an optional due time in milliseconds.
 */
namespace dalviNo.Interfaces
{
    public interface IPolling
    {
        void Start(int? dueTimeMs = null);
        void Stop();

        bool IsEnabled { get; }
    }

}
