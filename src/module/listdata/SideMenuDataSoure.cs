/*
 * Holds one display name, which is set through the constructor.
 */
namespace lorverel.module.listdata
{
    public class SideMenuDataSoure
    {
        public string name { get; set; }


        public SideMenuDataSoure(string name)
        {
            this.name = name;
        }
    }
}
