/*
 * ValidateAsync runs each PermissionVM's own validation in list order on a thread-pool task,
 * leaving the results on each entry.
 */
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Requests.Permission;

public class PermissionsRequest
{
    public List<PermissionVM> permissions { get; set; }

    public async Task ValidateAsync()
    {
        await Task.Run(async () =>
        {
            foreach (var p in permissions)
                await p.ValidateAsync();
        });
    }
}
