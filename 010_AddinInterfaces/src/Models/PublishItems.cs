/*
 * A list of PublishItem entries that adds no members of its own.
 */
using System.Collections.Generic;

namespace AddinInterfaces.Models
{
    public class PublishItems : List<PublishItem>
    {
        public PublishItems()
        {

        }
    }
}
