using dalviNo.Models.Communication;

namespace dalviNo.Extensions
{
	public static class CommResultsExtensions
	{
		/// <summary>
		/// The text of the result for the log, see Communicator.GetError.
		/// </summary>
		public static string GetError(this CommResults result) => Communicator.GetError(result);
	}
}
