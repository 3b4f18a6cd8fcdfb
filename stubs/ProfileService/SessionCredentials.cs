// Stand-in for the sign-in service's models: the credentials of a session, kept as the plain
// name and value pairs that the service sends.
using System.Collections.Generic;

namespace HP.ProfileService.Models
{
    public class SessionCredentials : Dictionary<string, object>
    {
    }
}
