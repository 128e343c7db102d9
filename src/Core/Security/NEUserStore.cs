/*
 * Implements Identity's user and password store on top of a JSON file whose path comes from the
 * UsersFile setting. Each lookup reads and deserializes the whole file. Each create, update or
 * delete is a read-modify-write of the whole list under a process-wide lock. The setters only
 * change the user object in memory; it is saved when Identity then calls CreateAsync or
 * UpdateAsync.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Kernel.Core.Security
{
    /// <summary>
    /// Usuarios de Identity guardados en el archivo JSON del setting UsersFile, para que un reinicio los encuentre
    /// </summary>
    public class NEUserStore : IUserPasswordStore<IdentityUser>
    {
        /// <summary>
        /// Static, so every instance in the process serializes its file access through the same
        /// lock.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string _usersFile;

        public NEUserStore(IConfiguration configuration)
        {
            // With no UsersFile setting the file is users.json, relative to the working directory.
            _usersFile = configuration.GetValue("UsersFile", "users.json");
        }

        public Task<IdentityResult> CreateAsync(IdentityUser user, CancellationToken cancellationToken) => Change(users => users.Add(user));

        /// <summary>
        /// Replaces the stored user whose Id matches with the given object.
        /// </summary>
        public Task<IdentityResult> UpdateAsync(IdentityUser user, CancellationToken cancellationToken) => Change(users => users[users.FindIndex(x => x.Id == user.Id)] = user);

        public Task<IdentityResult> DeleteAsync(IdentityUser user, CancellationToken cancellationToken) => Change(users => users.RemoveAll(x => x.Id == user.Id));

        public Task<IdentityUser> FindByIdAsync(string userId, CancellationToken cancellationToken) => Find(x => x.Id == userId);

        /// <summary>
        /// Identity passes the name already normalized, so the comparison uses the stored
        /// normalized name.
        /// </summary>
        public Task<IdentityUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken) => Find(x => x.NormalizedUserName == normalizedUserName);

        public Task<string> GetUserIdAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.Id);

        public Task<string> GetUserNameAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.UserName);

        public Task<string> GetNormalizedUserNameAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.NormalizedUserName);

        public Task<string> GetPasswordHashAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash);

        public Task<bool> HasPasswordAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash != null);

        /// <summary>
        /// Returns a completed task after assigning; nothing is written to the file here.
        /// </summary>
        public Task SetUserNameAsync(IdentityUser user, string userName, CancellationToken cancellationToken) => Task.FromResult(user.UserName = userName);

        public Task SetNormalizedUserNameAsync(IdentityUser user, string normalizedName, CancellationToken cancellationToken) => Task.FromResult(user.NormalizedUserName = normalizedName);

        public Task SetPasswordHashAsync(IdentityUser user, string passwordHash, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash = passwordHash);

        public void Dispose()
        {
        }

        private List<IdentityUser> ReadUsers()
        {
            // A missing file reads as an empty list, so the first CreateAsync creates the file.
            return File.Exists(_usersFile) ? JsonSerializer.Deserialize<List<IdentityUser>>(File.ReadAllText(_usersFile)) : new List<IdentityUser>();
        }

        private Task<IdentityUser> Find(Func<IdentityUser, bool> predicate)
        {
            // Returns null when no user matches.
            lock (_lock)
                return Task.FromResult(ReadUsers().FirstOrDefault(predicate));
        }

        /// <summary>
        /// Always reports success, because no change validates the users it receives.
        /// </summary>
        private Task<IdentityResult> Change(Action<List<IdentityUser>> change)
        {
            lock (_lock)
            {
                var users = ReadUsers();
                change(users);
                File.WriteAllText(_usersFile, JsonSerializer.Serialize(users));
            }

            return Task.FromResult(IdentityResult.Success);
        }
    }
}
