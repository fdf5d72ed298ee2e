/*
 * Pairs a success flag with an untyped result value; both are fixed when the object is
 * constructed.
 */
namespace dalviNo.Models.Meetings
{
    public class SettingsResult
    {
        public bool IsSuccessful { get; }
        public object Value { get; }
        public SettingsResult(bool isSuccessful, object value)
        {
            this.IsSuccessful = isSuccessful;
            this.Value = value;
        }
    }
}
