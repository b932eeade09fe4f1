/*
 * Bundles a user with their authorization token and the settings scopes to read from.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.MultiTenancy;

public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes);
