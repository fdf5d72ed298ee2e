/*
 * Carries one string naming the last navigation selected; it starts null.
 */
namespace dalviNo.ViewParameters
{
    public class SettingsParameters
    {
        public string LastNavigationSelected;

        public SettingsParameters()
        {

        }
    }
}
