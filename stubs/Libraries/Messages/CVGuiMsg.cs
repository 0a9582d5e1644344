// Stand-in for the maker's CVGuiMsg message family.
using XmlManagedMsg;

namespace CVGuiMsg
{
    public class AlarmRequest : ProcessingInfoBase
    {
    }

    public class AlarmResponse : ProcessingInfoBase
    {
    }

    public class AlertDetailResp : ProcessingInfoBase
    {
    }

    public class AlertListResp : ProcessingInfoBase
    {
    }

    public class AlertMsgsForLocaleReq : ProcessingInfoBase
    {
    }

    public class AlertMsgsForLocaleResp : ProcessingInfoBase
    {
    }

    public class AlertRuleAdvancedDetailResp : ProcessingInfoBase
    {
    }

    public class AlertStaticInfoResp : ProcessingInfoBase
    {
    }

    public class AnomalyResponse : ProcessingInfoBase
    {
    }

    public class CVReportSearchMsgList : ProcessingInfoBase
    {
    }

    public class CommCellTreeNode : ProcessingInfoBase
    {
    }

    public class GenericResp : ProcessingInfoBase
    {
    }

    public class GetSubscriptionbasedAlertsReq : ProcessingInfoBase
    {
    }

    public class GetSubscriptionbasedAlertsResp : ProcessingInfoBase
    {
    }

    public class Locale : ProcessingInfoBase
    {
    }

    public class SLA_Entity : ProcessingInfoBase
    {
    }

    public class SetSmartMAStateManagementReq : ProcessingInfoBase
    {
    }

    public class SetSubscriptionbasedAlertsReq : ProcessingInfoBase
    {
    }

    public class SetSubscriptionbasedAlertsResp : ProcessingInfoBase
    {
    }

    public class SmartMAStateManagementResp : ProcessingInfoBase
    {
    }
    public class SNMPNotificationType : ProcessingInfoBase
    {
    }
}
