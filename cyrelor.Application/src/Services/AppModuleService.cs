/*
 * Serves the application's module tree (main modules, modules under a given id, and sub-modules
 * grouped with their children) and creates, edits, deactivates and soft-deletes module records.
 * Each list reader first looks up the current user in the tenant-filtered Users table and returns
 * a not-found result if no row matches. It then asks the repository for AppModule entities and
 * copies them field by field into response objects. Role-dependent reads pass the user's RoleId,
 * or Guid.Empty when it is null. Writes go either through the repository or straight through the
 * DatabaseContext followed by SaveChangesAsync.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Admin.AppModule;
using cyrelor.Application.Requests.Admin.WorkloadManagement;
using cyrelor.Application.Responses.AppModule;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Result;
using cyrelor.Shared.Utility;
namespace cyrelor.Application.Services
{
    /// <summary>
    /// Application service behind IAppModule; all collaborators arrive through the constructor and
    /// are kept for the lifetime of the instance.
    /// </summary>
    public class AppModuleService : IAppModule, IAppService
    {
        /// <summary>
        /// Used directly for the user-session lookups and for the tenant-filtered AppModules
        /// queries in the update methods.
        /// </summary>
        private readonly DatabaseContext _context;
        private readonly ICurrentUserProvider _currentUser;
        /// <summary>
        /// Supplies every module read used by the list methods, and also performs the Add and
        /// Update calls in the write methods that do not save through the context.
        /// </summary>
        private readonly IAppModuleRepository _appModuleRepository;
        private readonly ILogger<LocalStorageService> _logger;
        /// <summary>
        /// Handed to FilterByTenant on each query made directly against the context, so those
        /// lookups run through the tenant filter.
        /// </summary>
        private readonly ITenantProvider _tenantProvider;
        private readonly IMapper _mapper;
        private readonly IVisibilityLevelService _visibilityLevelService;
        public AppModuleService(
    DatabaseContext context,
    ICurrentUserProvider currentUserProvider,
    IAppModuleRepository appModuleRepository,
    ILogger<LocalStorageService> logger, ITenantProvider tenantProvider, IMapper mapper, IVisibilityLevelService visibilityLevelService)
        {
            _context = context;
            _currentUser = currentUserProvider;
            _appModuleRepository = appModuleRepository;
            _logger = logger;
            _tenantProvider = tenantProvider;
            _mapper = mapper;
            _visibilityLevelService = visibilityLevelService;
        }
        /// <summary>
        /// Returns the modules the repository yields for the given id and the session user's role,
        /// as flat ModulesResponse items in repository order.
        /// </summary>
        public async Task<ApiResult<ICollection<ModulesResponse>>> GetModules(Guid id)
        {
            try
            {
                // The identity comes from the current-user provider, but it must also match a
                // Users row that passes the tenant filter; a user id that fails the filter gives
                // null and therefore the not-found result.
                CurrentUser userInfo = _currentUser.GetCurrentUser();
                // user checking
                User userSession = await _context.Users
                   .Where(query => query.Id == userInfo.Id)
                   .FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (userSession == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }
                // A user with no RoleId is queried with Guid.Empty instead of null, so the
                // repository always receives a role value.
                ICollection<AppModule> modules = await _appModuleRepository.GetModules(id, userSession.RoleId ?? Guid.Empty);
                // Like the other readers, this tests for null, which the repository returns rather
                // than an empty collection.
                if (modules == null || !modules.Any())
                {
                    return ApiResult.ResponseNotFound("No Modules found!");
                }
                var modList = new List<ModulesResponse>();
                foreach (var item in modules)
                {
                    // Only the listed fields are copied; IsTab and IsClaimRelated are not set here
                    // and keep their defaults, unlike in GetCompleteSubModules.
                    modList.Add(new ModulesResponse
                    {
                        CreatedAt = item.CreatedAt,
                        Id = item.Id,
                        Index = item.Index,
                        IsDeleted = item.IsDeleted,
                        Title = item.Title,
                        UpdatedAt = item.UpdatedAt,
                        ChildsInTabs = item.ChildsInTabs,
                        PayerTypeId = item.PayerTypeId,
                        Status = item.IsActive
                    });
                }
                // The cast gives the list the ICollection static type that the method's result
                // type declares.
                return ApiResult<ApiResult>.ResponseSuccess((ICollection<ModulesResponse>)modList);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists, so a wrapped
                // database error is logged by its underlying cause; the caller only receives the
                // generic server-error text.
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
                return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
            }
        }
        /// <summary>
        /// Builds a two-level view: the sub-modules from the same repository call that GetModules
        /// uses, each paired with its child modules.
        /// </summary>
        public async Task<ApiResult<ICollection<CompleteSubModulesResponse>>> GetCompleteSubModules(Guid id)
        {
            try
            {
                CurrentUser userInfo = _currentUser.GetCurrentUser();
                // user checking
                User userSession = await _context.Users
                   .Where(query => query.Id == userInfo.Id)
                   .FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (userSession == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }
                // Same lookup as GetModules; these entities become the top level of the response.
                ICollection<AppModule> subModules = await _appModuleRepository.GetModules(id, userSession.RoleId ?? Guid.Empty);
                if (subModules == null || !subModules.Any())
                {
                    return ApiResult.ResponseNotFound("No Sub Modules found!");
                }
                var moduleIds = subModules.Select(m => m.Id).ToList();
                // The second query fetches modules for the sub-module ids, again scoped by role
                // and additionally by the session user's id; the children are picked out of this
                // result below.
                ICollection<AppModule> modules = await _appModuleRepository.GetModulesByIds(moduleIds, userSession.RoleId ?? Guid.Empty, userSession.Id);
                var modList = new List<CompleteSubModulesResponse>();
                // When the second query returns null or nothing, modList stays empty and the
                // method still reports success with an empty collection rather than not-found.
                if (modules != null && modules.Count > 0)
                {
                    // Output order follows the sub-module order from the first query, with one
                    // CompleteSubModulesResponse per sub-module.
                    foreach (var item in subModules)
                    {
                        var subModule = new ModulesResponse
                        {
                            CreatedAt = item.CreatedAt,
                            Id = item.Id,
                            Index = item.Index,
                            IsDeleted = item.IsDeleted,
                            Title = item.Title,
                            UpdatedAt = item.UpdatedAt,
                            ChildsInTabs = item.ChildsInTabs,
                            PayerTypeId = item.PayerTypeId,
                            Status = item.IsActive,
                            IsTab = item.IsTab,
                            IsClaimRelated = item.IsClaimRelated
                        };
                        // Children are matched in memory by ParentId. For example, with
                        // sub-modules A and B and a second result of C (parent A), D (parent A)
                        // and E (parent B), A gets [C, D] and B gets [E]; a returned module whose
                        // ParentId is neither A nor B appears nowhere.
                        var childModules = modules.Where(m => m.ParentId == item.Id);
                        var subModuleItems = new List<ModulesResponse>();
                        if (childModules != null)
                        {
                            foreach (var child in childModules)
                            {
                                subModuleItems.Add(new ModulesResponse
                                {
                                    CreatedAt = child.CreatedAt,
                                    Id = child.Id,
                                    Index = child.Index,
                                    IsDeleted = child.IsDeleted,
                                    Title = child.Title,
                                    UpdatedAt = child.UpdatedAt,
                                    ChildsInTabs = child.ChildsInTabs,
                                    PayerTypeId = child.PayerTypeId,
                                    Status = child.IsActive,
                                    IsTab = child.IsTab,
                                    IsClaimRelated = child.IsClaimRelated
                                });
                            }
                        }
                        // A sub-module without matching children is still added, with an empty
                        // SubModuleItems list.
                        modList.Add(new CompleteSubModulesResponse
                        {
                            SubModule = subModule,
                            SubModuleItems = subModuleItems
                        });
                    }
                }
                return ApiResult<ApiResult>.ResponseSuccess((ICollection<CompleteSubModulesResponse>)modList);
            }
            catch (Exception ex)
            {
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
                return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
            }
        }
        /// <summary>
        /// Lists all main modules from the repository; the session lookup only controls whether the
        /// call proceeds, as the repository call takes no user or role.
        /// </summary>
        public async Task<ApiResult<ICollection<MainModulesResponse>>> GetMainModules()
        {
            try
            {
                CurrentUser userInfo = _currentUser.GetCurrentUser();
                // user checking
                User userSession =  await _context.Users
                   .Where(query => query.Id == userInfo.Id)
                   .FilterByTenant(_tenantProvider)
                   .FirstOrDefaultAsync();
                if (userSession == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }
                // Unlike GetModules, nothing about the user is passed here, so every user who
                // passes the session check gets the same list.
                ICollection<AppModule> modules = await _appModuleRepository.GetMainModules();
                if (modules == null || !modules.Any())
                {
                    return ApiResult.ResponseNotFound("No Main Modules found!");
                }
                ICollection<MainModulesResponse> modList = new List<MainModulesResponse>();
                foreach (var item in modules)
                {
                    modList.Add(new MainModulesResponse
                    {
                        Id = item.Id,
                        Name = item.Title,
                        Abbreviation = CustomUtility.GetInitials(item.Title),
                        PrimaryColor = item.PrimaryColor,
                        SecondaryColor = item.SecondaryColor,
                        PrimaryLight = item.PrimaryLight,
                        ChildsInTabs = item.ChildsInTabs,
                        Status = item.IsActive
                    });
                }
                return ApiResult<ApiResult>.ResponseSuccess(modList);
            }
            catch (Exception ex)
            {
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
                return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
            }
        }
        /// <summary>
        /// Same shape as GetMainModules, but the repository filters main modules by the isActive
        /// flag given by the caller.
        /// </summary>
        public async Task<ApiResult<ICollection<MainModulesResponse>>> GetMainModulesByStatus(bool isActive)
        {
            try
            {
                CurrentUser userInfo = _currentUser.GetCurrentUser();
                // user checking
                User userSession = await _context.Users
                   .Where(query => query.Id == userInfo.Id)
                   .FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (userSession == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }
                ICollection<AppModule> modules = await _appModuleRepository.GetMainModulesByStatus(isActive);
                if (modules == null || !modules.Any())
                {
                    return ApiResult.ResponseNotFound("No Main Modules found!");
                }
                ICollection<MainModulesResponse> modList = new List<MainModulesResponse>();
                foreach (var item in modules)
                {
                    // Status is not assigned in this mapping, so the response carries its default
                    // value for that field.
                    modList.Add(new MainModulesResponse
                    {
                        Id = item.Id,
                        Name = item.Title,
                        Abbreviation = CustomUtility.GetInitials(item.Title),
                        PrimaryColor = item.PrimaryColor,
                        SecondaryColor = item.SecondaryColor,
                        PrimaryLight = item.PrimaryLight,
                        ChildsInTabs = item.ChildsInTabs
                    });
                }
                return ApiResult<ApiResult>.ResponseSuccess(modList);
            }
            catch (Exception ex)
            {
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
                return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
            }
        }
        /// <summary>
        /// Lists main modules for the role given as the argument, which need not be the session
        /// user's own role; the session lookup only gates the call.
        /// </summary>
        public async Task<ApiResult<ICollection<MainModulesResponse>>> GetMainModulesByRoleId(Guid roleId)
        {
            try
            {
                CurrentUser userInfo = _currentUser.GetCurrentUser();
                // user checking
                User userSession = await _context.Users
                   .Where(query => query.Id == userInfo.Id)
                   .FilterByTenant(_tenantProvider)
                   .FirstOrDefaultAsync();
                if (userSession == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }
                ICollection<AppModule> modules = await _appModuleRepository.GetMainModulesByRoleId(roleId);
                if (modules == null || !modules.Any())
                {
                    return ApiResult.ResponseNotFound("No Main Modules found!");
                }
                ICollection<MainModulesResponse> modList = new List<MainModulesResponse>();
                foreach (var item in modules)
                {
                    modList.Add(new MainModulesResponse
                    {
                        Id = item.Id,
                        Name = item.Title,
                        Abbreviation = CustomUtility.GetInitials(item.Title),
                        PrimaryColor = item.PrimaryColor,
                        SecondaryColor = item.SecondaryColor,
                        PrimaryLight = item.PrimaryLight,
                        ChildsInTabs = item.ChildsInTabs,
                        Status = item.IsActive
                    });
                }
                return ApiResult<ApiResult>.ResponseSuccess(modList);
            }
            catch (Exception ex)
            {
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
                return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
            }
        }
        /// <summary>
        /// Lists main modules for the session user, passing the database row's id, which equals the
        /// provider's id since the lookup matched on it.
        /// </summary>
        public async Task<ApiResult<ICollection<MainModulesResponse>>> GetMainModulesAssignedToUser()
        {
            try
            {
                CurrentUser userInfo = _currentUser.GetCurrentUser();
                // user checking
                User userSession = await _context.Users
                   .Where(query => query.Id == userInfo.Id)
                   .FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (userSession == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }
                ICollection<AppModule> modules = await _appModuleRepository.GetMainModulesAssignedToUser(userSession.Id);
                if (modules == null || !modules.Any())
                {
                    return ApiResult.ResponseNotFound("No Main Modules found!");
                }
                ICollection<MainModulesResponse> modList = new List<MainModulesResponse>();
                foreach (var item in modules)
                {
                    modList.Add(new MainModulesResponse
                    {
                        Id = item.Id,
                        Name = item.Title,
                        Abbreviation = CustomUtility.GetInitials(item.Title),
                        PrimaryColor = item.PrimaryColor,
                        SecondaryColor = item.SecondaryColor,
                        PrimaryLight = item.PrimaryLight,
                        ChildsInTabs = item.ChildsInTabs,
                        Status = item.IsActive
                    });
                }
                return ApiResult<ApiResult>.ResponseSuccess(modList);
            }
            catch (Exception ex)
            {
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
                return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
            }
        }
        /// <summary>
        /// Rejects a request whose Title is null or empty, otherwise maps the request to a new
        /// entity and hands it to the repository.
        /// </summary>
        public async Task<ApiResult> AddModule(CreateAppModuleRequest request)
        {
            if (string.IsNullOrEmpty(request.Title)) { return ApiResult.ResponseBadRequest("Please provide valid json!"); }
            // Mapping
            AppModule module = _mapper.Map<AppModule>(request);
            _appModuleRepository.Add(module);
            // There is no try/catch here, so an exception from mapping or Add propagates to the
            // caller instead of becoming a server-error result.
            return ApiResult.ResponseSuccess("Module added successfully!");
        }
        /// <summary>
        /// Overwrites every editable field of an existing module with the request's values and
        /// saves through the context.
        /// </summary>
        public async Task<ApiResult> UpdateModule(UpdateAppModuleRequest request)
        {
            try
            {
                // The lookup is synchronous and tenant-filtered, so an id belonging to another
                // tenant is reported as an invalid Guid.
                var app_Module =  _context.AppModules.FilterByTenant(_tenantProvider).Where(m => m.Id == request.Id).FirstOrDefault();
                if (app_Module == null) { return ApiResult.ResponseBadRequest("Please provide valid Guid!"); }
                app_Module.Title = request.Title;
                app_Module.Index = request.Index;
                // An empty ParentId is stored as null, so sending Guid.Empty detaches the module
                // from any parent, while any other value is stored as given.
                app_Module.ParentId = request.ParentId == Guid.Empty ? null : request.ParentId;
                app_Module.IsMainModule = request.IsMainModule;
                app_Module.PrimaryColor = request.PrimaryColor;
                app_Module.SecondaryColor = request.SecondaryColor;
                app_Module.PrimaryLight = request.PrimaryLight;
                app_Module.ChildsInTabs = request.ChildsInTabs;
                app_Module.RuleId = request.RuleId;
                app_Module.PayerTypeId = request.PayerTypeId;
                // The timestamp is set here in UTC rather than taken from the request.
                app_Module.UpdatedAt = DateTime.UtcNow;
                // The request's Status drives the entity's IsActive flag.
                app_Module.IsActive = request.Status;
                // Update marks the entity as modified, and SaveChangesAsync then writes it; both
                // run inside the try, so a failed save returns the server-error result.
                _context.AppModules.Update(app_Module);
                await _context.SaveChangesAsync();
                return ApiResult.ResponseSuccess("Module updated successfully!");
            }
            catch (Exception ex)
            {
                // The exception is not logged here; the caller only sees the fixed failure
                // message.
                return ApiResult.ResponseServerError("Module update failed! Some Error Occured!");
            }
        }
        /// <summary>
        /// Changes only the IsActive flag of a tenant-filtered module; every other field stays as
        /// loaded.
        /// </summary>
        public async Task<ApiResult> UpdateAppModuleStatus(UpdateAppModuleStatusRequest request)
        {
            var appModule = await _context.AppModules.FilterByTenant(_tenantProvider).Where(module => module.Id == request.Id).FirstOrDefaultAsync();
            if (appModule == null) { return ApiResult.ResponseBadRequest("Please provide valid main module Id!"); }
            appModule.IsActive = request.IsActive;
            // Persisting is left to the repository's Update rather than SaveChangesAsync on the
            // context.
            _appModuleRepository.Update(appModule);
            return ApiResult.ResponseSuccess("Module updated successfully!");
        }
        /// <summary>
        /// Soft-deletes a module by setting IsDeleted, so the row stays in the table.
        /// </summary>
        public async Task<ApiResult> DeleteModule(Guid id)
        {
            // Guid.Empty is rejected before any query and gets the same message as an id that
            // matches no record.
            if (id == Guid.Empty) { return ApiResult.ResponseBadRequest("No record found for the id specified!"); }
            var appModule = await _appModuleRepository.GetByIdAsync(id, false);
            if (appModule != null)
            {
                appModule.IsDeleted = true;
                // The flagged entity is saved through the repository, as in UpdateAppModuleStatus.
                _appModuleRepository.Update(appModule);
                return ApiResult.ResponseSuccess("Module deleted successfully!");
            }
            else
            {
                return ApiResult.ResponseBadRequest("No record found for the id specified!");
            }
        }
        /// <summary>
        /// Returns the raw AppModule entity rather than a response object, or not-found when the
        /// repository yields null.
        /// </summary>
        public async Task<ApiResult<AppModule>> GetModuleById(Guid id)
        {
            var appModule = await _appModuleRepository.GetByIdAsync(id, false);
            if (appModule == null)
            {
                return ApiResult.ResponseNotFound("No record found with Id specified!");
            }
            else
            {
                // The entity becomes the result through ApiResult<AppModule>'s conversion from the
                // value.
                return appModule;
            }
        }
        /// <summary>
        /// Builds dropdown entries from GetMainModules, so it inherits the same session check and
        /// error results.
        /// </summary>
        public async Task<ApiResult<List<MainModuleDDLResponse>>> GetMainModuleDDls()
        {
            var res = await GetMainModules();
            // A null Value means GetMainModules failed; only InternalServerError is passed on as a
            // server error, and every other failure, including a missing session, is reported as
            // not-found with the original message.
            if (res.Value == null)
            {
                return res.Status == ResultStatus.InternalServerError ? ApiResult.ResponseServerError(res.Message) : ApiResult.ResponseNotFound(res.Message);
            }
            // Only entries whose Status is true are mapped; for example, three main modules with
            // one inactive yield two dropdown entries.
            return _mapper.Map<List<MainModuleDDLResponse>>(res.Value
                                                            .Where(m => m.Status == true));
        }
    }
}
