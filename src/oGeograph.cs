/*
 * Holds an address with latitude and longitude kept as strings, so no numeric format or range is
 * enforced. Unlike most classes here, it has no Serializable attribute.
 */
namespace framework_library
{
	public class oGeograph
	{
        private string _Address = string.Empty;
        public string Address
        {
            get { return _Address; }
            set { _Address = value; }
        }

        private string _Latitude = string.Empty;
        public string Latitude
        {
            get { return _Latitude; }
            set { _Latitude = value; }
        }

        private string _Longitude = string.Empty;
        public string Longitude
        {
            get { return _Longitude; }
            set { _Longitude = value; }
        }
	}
}
