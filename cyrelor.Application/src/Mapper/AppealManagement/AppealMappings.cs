/*
 * An AutoMapper profile that registers no maps, because its constructor is empty.
 */
using AutoMapper;

namespace cyrelor.Application.Mapper.AppealManagement
{
    public class AppealMappings : Profile
    {
        public AppealMappings()
        {
        }
    }
}
