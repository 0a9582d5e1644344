/*
 * Names capability ids for the permission checks in ICVAuthDbContext; the numbers have gaps, so
 * every member must keep its explicit value rather than rely on position.
 */
namespace GALLANIX.WebServer.Services
{
    public enum Capabilities
    {
        EV_ANY_CAPABILITY = 0,
        EV_AGENT_MANAGEMENT = 2,
        EV_AGENT_SCHEDULING = 3,
        EV_DATA_PROTECTION_OPS = 12,
        EV_BROWSE = 13,
        EV_MANAGE_OPERATIONS = 16,
        EV_RECOVER_IN_PLACE = 20,
        EV_RECOVER_OUT_OF_PLACE = 22,
        CAT_PLAN_CREATE = 156,
        CAT_PLAN_EDIT = 157,
        CAT_PLAN_DELETE = 158,
        CAT_PLAN_ASSOCIATIONS_ADD_REMOVE = 159,
        EXECUTE_MONITORING_POLICY = 110
    }
}
