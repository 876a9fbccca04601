/*
 * Groups enum types naming kinds of data interaction, communication channels (SMS or email) and
 * send outcomes, each member with an explicit integer value.
 */
using System.Web;

namespace framework_library
{
    public class enums
    {

        public enum InteractionType
        {
            Insert = 0,
            Update = 1,
            Select = 2,
            Delete = 3,
            Verify = 4,
            SelectDistinct = 5
        };

        public enum CommunicationType
        {
            SMS = 1,
            Email = 2
        };

        public enum CommunicationStatus
        {
            NotSent = 0,
            Success = 1,
            Failed = 2
        };

   }
}
