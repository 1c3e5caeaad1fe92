using AutoMapper;

namespace cyrelor.Application.Mapper
{
    /// <summary>
    /// Profile with no maps yet; AutoMapper only applies maps that are registered.
    /// </summary>
    public class DomainToResponseMapper : Profile
    {
        public DomainToResponseMapper()
        {
            
        }
    }
}
