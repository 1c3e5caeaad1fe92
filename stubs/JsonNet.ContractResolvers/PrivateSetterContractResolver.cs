// Stand-in for the JsonNet.ContractResolvers package, which is not served: only the member the
// project calls. It lets Newtonsoft.Json fill properties whose setter is private or init-only.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace JsonNet.ContractResolvers;

public class PrivateSetterContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);
        if (!property.Writable && member is PropertyInfo propertyInfo)
        {
            // A setter declared on a base class is found on that declaring type.
            var setter = propertyInfo.GetSetMethod(true)
                         ?? propertyInfo.DeclaringType?.GetProperty(propertyInfo.Name,
                             BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetSetMethod(true);
            property.Writable = setter != null;
        }
        return property;
    }
}
