/*
 * Handler result codes: Success is 0, and each failure kind has a distinct value from 1 to 7.
 */
namespace GALLANIX.WebServer.Handlers
{
    public enum HandlerError
    {
        Success = 0,
        AccessDenied = 1,
        ServiceError = 2,
        UserHasNoCapabilitiesOnEntity = 3,
        OperationNotPermittedByObjectState = 4,
        EntityWithSuchNameAlreadyExists = 5,
        EntityWithSuchIdAlreadyExists = 6,
        OperationNotSupported = 7
    }
}
