// Stand-in for the maker's CVGuiMsg message family.
using System.Collections.Generic;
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

    public class AlertMsgForLocale : ProcessingInfoBase
    {
        public string notifMessage;
        public string notifMessageHtml;
    }

    public class AlertMsgsForLocaleReq : ProcessingInfoBase
    {
        public List<int> alertCriteria;
        public int alertTypeId;
        public Locale locale;
        public int queryId;
    }

    public class AlertMsgsForLocaleResp : ProcessingInfoBase
    {
        public List<AlertMsgForLocale> msgs;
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
        public List<WebReportMsg.CVReportSearchMsg> dataSourceList;
    }

    public class CommCellTreeNode : ProcessingInfoBase
    {
    }

    public class GenericResp : ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
    }

    public class GetSubscriptionbasedAlertsReq : ProcessingInfoBase
    {
    }

    public class GetSubscriptionbasedAlertsResp : ProcessingInfoBase
    {
    }

    public class Locale : ProcessingInfoBase
    {
        public uint localeID;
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
    public enum SNMPNotificationType
    {
        Disable_NotificationType,
        Enable_NotificationType
    }
}
