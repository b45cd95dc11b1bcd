using System.Collections.Generic;

namespace OSInteraction
{
    /*
     * The Obligation Service's reply to GetOSResponse: the obligations XML, or faults.
     */
    internal class GetOSResponse
    {
        // XML holding a <return> element for each device
        public string Response;
        public List<FaultItem> FaultItemList;

        public class FaultItem
        {
            public string ReturnCode;
            public string StatusText;
        }
    }
}
