namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    CreateSetup,
    EditTimelines,
    ModifyNotAllowed
}

/// <summary>Thrown by <see cref="AuthorizationToken.AssertAuthorized"/>; answered as 403.</summary>
public class NotAuthorizedException(Operation operation) : Exception($"Operation {operation} is not allowed.");

public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    public static AuthorizationToken NotSet { get; } = new(new HashSet<Operation>());

    public bool IsAuthorized(Operation operation) => operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new NotAuthorizedException(operation);
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// The token of the signed-in HTTP user: administrators (setting) may edit settings, create setups
/// and edit timelines; ModifyNotAllowed comes from the setting; anyone else gets none.
/// </summary>
public class HttpAuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor, IConfiguration configuration) : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token
    {
        get
        {
            var operations = new HashSet<Operation>();
            var name = httpContextAccessor.HttpContext?.User.Identity?.Name;
            var administrators = configuration.GetSection("Administrators").Get<string[]>() ?? [];
            if (name != null && administrators.Contains(name, StringComparer.OrdinalIgnoreCase))
                operations.UnionWith([Operation.EditSettings, Operation.CreateSetup, Operation.EditTimelines]);
            if (configuration.GetValue<bool>("ModifyNotAllowed"))
                operations.Add(Operation.ModifyNotAllowed);
            return new AuthorizationToken(operations);
        }
    }
}
