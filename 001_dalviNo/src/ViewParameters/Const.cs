namespace dalviNo.ViewParameters
{
    public static class Const
    {
        /// <summary>
        /// The key the view parameters are passed under in the navigation parameters: the empty
        /// name, which every page reads its parameters from.
        /// </summary>
        public const string ViewParameterNameNoName = "";
    }
}
