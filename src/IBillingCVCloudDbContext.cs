/*
 * Declares billing data access in which every method returns a DataTable, the create, update and
 * delete calls included, so callers always read results as rows and columns. It covers SKUs,
 * licenses, agents, currencies, billing groups, contracts, commcell groups and their contract
 * associations, tenants, plans, service providers and partners along with their associations.
 */
using System.Data;

namespace GALLANIX.WebServer.Services
{
    public interface IBillingCVCloudDbContext
    {
        DataTable GetSKUs();
        DataTable GetLicenses();
        DataTable GetAgents();
        DataTable GetCurrencies();
        DataTable GetCurrencySymbol(string currencyCode);
        DataTable GetSKU(int id);
        DataTable CreateSKU(WebReportMsg.BillingGroup request);
        DataTable UpdateSKU(WebReportMsg.BillingGroup request);
        DataTable DeleteSKU(WebReportMsg.BillingGroup request);
        DataTable GetAllBillingGroups();
        DataTable GetSKUsInShortFormat();
        DataTable GetAllBillingGroupsInShortFormat();
        DataTable GetBillingGroup(int id);
        DataTable CreateContract(WebReportMsg.Contract request);
        DataTable UpdateContract(WebReportMsg.Contract request);
        DataTable DeleteContract(WebReportMsg.Contract request);
        /// <summary>
        /// Several lookups take clientGroups as one string rather than a list; GetCommCellGroupList
        /// also takes an aggregator int.
        /// </summary>
        DataTable GetCommcellGroups(string clientGroups);
        DataTable GetCommcellGroupAssociation(string clientGroups);
        /// <summary>
        /// Removing a group association needs both groupid and contractid, while the service
        /// provider and partner association deletes take only a single id.
        /// </summary>
        DataTable DeleteCommcellGroupAssociation(int groupid, int contractid);
        /// <summary>
        /// Create and update of a group association take the same five values: group, contract,
        /// minimum fee as a float, billing type and a useaspo int.
        /// </summary>
        DataTable CreateCommcellGroupAssociation(int groupid, int contractid, float minimumfee, int billingtype, int useaspo);
        DataTable UpdateCommcellGroupAssociation(int groupid, int contractid, float minimumfee, int billingtype, int useaspo);
        DataTable GetContractDetailsForCommcellGroup(int groupid);
        DataTable GetTenantsForCommcellGroup(int groupid);
        DataTable GetCommCellGroupList(int aggregator, string clientGroups);
        DataTable GetPlansForCommcellGroup(int groupid);
        DataTable GetBasePlansForCommcellGroup(int groupid);
        DataTable GetServiceProviders(string clientGroups);
        DataTable GetParteners(string clientGroups);
        DataTable CreateServiceProvider(WebReportMsg.BillingGroup request);
        DataTable UpdateServiceProvider(WebReportMsg.BillingGroup request);
        DataTable DeleteServiceProvider(WebReportMsg.BillingGroup request);
        DataTable CreatePartner(WebReportMsg.BillingGroup request);
        DataTable UpdatePartner(WebReportMsg.BillingGroup request);
        DataTable DeletePartner(WebReportMsg.BillingGroup request);
        DataTable GetServiceProviderDetailForGroup(int groupid);
        DataTable GetPartnerDetailForGroup(int groupid);
        DataTable GetServiceProviderDetail(int serviceProviderId);
        DataTable GetServiceProviderAssociations(string clientGroups);
        /// <summary>
        /// Service provider associations, and the partner ones below, repeat the fee, billing type
        /// and useaspo parameters of the commcell group association calls.
        /// </summary>
        DataTable CreateServiceProviderAssociation(int serviceProviderId, int billingGroupId, float minimumfee, int billingtype, int useaspo);
        DataTable UpdateServiceProviderAssociation(int serviceProviderId, int billingGroupId, float minimumfee, int billingtype, int useaspo);
        DataTable DeleteServiceProviderAssociation(int serviceProviderId);
        DataTable GetPartnerAssociations(string clientGroups);
        DataTable GetAvailableServiceProviders(string clientGroups);
        DataTable GetAvailablePartners(string clientGroups);
        DataTable CreatePartnerAssociation(int partnerId, int billingGroupId, float minimumfee, int billingtype, int useaspo);
        DataTable UpdatePartnerAssociation(int partnerId, int billingGroupId, float minimumfee, int billingtype, int useaspo);
        DataTable DeletePartnerAssociation(int partnerId);
        /// <summary>
        /// Unlike the other detail lookups, which take an int id, this one takes the group id as a
        /// string.
        /// </summary>
        DataTable GetCommcellGroupDetail(string clientGroupId);
        DataTable GetPartnerDetail(int partnerId);
    }
}
