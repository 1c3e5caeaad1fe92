using AutoMapper;
using cyrelor.Application.Requests.Admin.AppModule;
using cyrelor.Application.Responses.AppModule;
using cyrelor.Domain.Entities.RolePermissionAggregate;

namespace cyrelor.Application.Mapper
{
    /// <summary>
    /// The maps AppModuleService uses: a new module from its request, and main modules for the
    /// drop-down.
    /// </summary>
    public class DomainToResponseMapper : Profile
    {
        public DomainToResponseMapper()
        {
            // Status is the module's active flag; an empty ParentId means no parent.
            CreateMap<CreateAppModuleRequest, AppModule>()
                .ForMember(m => m.IsActive, o => o.MapFrom(r => r.Status))
                .ForMember(m => m.ParentId, o => o.MapFrom(r => r.ParentId == Guid.Empty ? (Guid?)null : r.ParentId));
            CreateMap<MainModulesResponse, MainModuleDDLResponse>();
        }
    }
}
