/*
 * Data shapes for DR backup exchanges, mapped to JSON with Newtonsoft attributes or to XML with
 * XmlSerializer attributes. The JSON side nests a listing as companies, each holding commcells,
 * each holding sets of files, and adds the access-request, approval and paging messages exchanged
 * around that listing. The XML side pairs setup and finalize inputs with outputs, each rooted at
 * an empty-namespace inputs or outputs element. Several classes inherit a return code and error
 * message that are kept out of JSON, and the license and storage-account classes carry no JSON or
 * XML naming attributes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GALLANIX.WebServer.Services.DRBackup.Models
{
    /// <summary>
    /// One file entry in a set; every value, size and modification time included, is held as the
    /// raw string from the JSON, so callers parse them if they need numbers or dates.
    /// </summary>
    public class File
    {
        [JsonProperty(PropertyName = "file_name")]
        public string fileName;

        [JsonProperty(PropertyName = "file_url")]
        public string fileUrl;

        [JsonProperty(PropertyName = "time_modified")]
        public string timeModified;

        [JsonProperty(PropertyName = "size")]
        public string size;
    }

    /// <summary>
    /// A set of files; numFiles comes from the payload, and the class does not keep it in step with
    /// the length of files.
    /// </summary>
    public class Set
    {
        [JsonProperty(PropertyName = "set_id")]
        public int setId;

        [JsonProperty(PropertyName = "set_name")]
        public string setName;

        [JsonProperty(PropertyName = "access_level")]
        public int accessLevel;

        [JsonProperty(PropertyName = "time_modified")]
        public string timeModified;

        [JsonProperty(PropertyName = "num_files")]
        public int numFiles;

        [JsonProperty(PropertyName = "files")]
        public List<File> files;

        /// <summary>
        /// Starts with an empty list, so a newly built Set can be filled with Add and serializes
        /// files as an empty array instead of null.
        /// </summary>
        public Set()
        {
            files = new List<File>();
        }
    }

    /// <summary>
    /// A commcell inside a company, identified by a string id and holding its sets; numSets, like
    /// the other counts here, is carried as sent rather than computed.
    /// </summary>
    public class Commcell
    {
        [JsonProperty(PropertyName = "commcell_id")]
        public string commcellId;

        [JsonProperty(PropertyName = "num_sets")]
        public int numSets;

        [JsonProperty(PropertyName = "sets")]
        public List<Set> sets;

        public Commcell()
        {
            sets = new List<Set>();
        }
    }

    public class Company
    {
        [JsonProperty(PropertyName = "company_id")]
        public int companyId;

        [JsonProperty(PropertyName = "company_name")]
        public string companyName;

        [JsonProperty(PropertyName = "num_commcells")]
        public int numCommcells;

        [JsonProperty(PropertyName = "commcells")]
        public List<Commcell> commcells;

        public Company()
        {
            commcells = new List<Commcell>();
            numCommcells = 0;
        }
    }

    /// <summary>
    /// Top-level listing: flags describing the viewer, then the company tree.
    /// </summary>
    public class DRBackupFiles
    {
        [JsonProperty(PropertyName = "cvlt_employee")]
        public bool cvltEmployee;

        /// <summary>
        /// DefaultValue only changes behaviour when serializer settings ignore or populate default
        /// values; with default settings, false is written like any other value.
        /// </summary>
        [DefaultValue(false)]
        [JsonProperty(PropertyName = "is_approver")]
        public bool isApprover;

        [JsonProperty(PropertyName = "num_companies")]
        public int numCompanies;

        /// <summary>
        /// Has no JsonProperty, so Newtonsoft uses the field name itself, companies, as the JSON
        /// key.
        /// </summary>
        public List<Company> companies;

        public DRBackupFiles()
        {
            companies = new List<Company>();
        }
    }

    /// <summary>
    /// JsonIgnore keeps the return code and error text out of any JSON, so they report outcomes
    /// inside the process only.
    /// </summary>
    public class CVDRBackupBase
    {
        [JsonIgnore]
        public int returnCode;

        [JsonIgnore]
        public string errorMsg;
    }

    /// <summary>
    /// Download target: the file URL plus a SAS token, serialized under the names fileURL and
    /// SASToken.
    /// </summary>
    public class CVDRBackupDownloadItem : CVDRBackupBase
    {
        [JsonProperty(PropertyName = "fileURL")]
        public string url;

        [JsonProperty(PropertyName = "SASToken")]
        public string token;
    }

    public class CVDRBackupStatusInfo
    {
        [JsonProperty(PropertyName = "DRbackupURL")]
        public string url;

        [JsonProperty(PropertyName = "UploadStatus")]
        public int status;

        [JsonProperty(PropertyName = "DRLastUploadedTime")]
        public string DRLastUploadedTime;
    }

    /// <summary>
    /// Body of an access request for one set in one commcell, with free-text comments.
    /// </summary>
    public class CVDRBackupAccessRequest
    {
        [JsonProperty(PropertyName = "commcell_id")]
        public string commcellId;

        [JsonProperty(PropertyName = "set_id")]
        public int setId;

        [JsonProperty(PropertyName = "comments")]
        public string comments;
    }

    public class CVDRBackupAccessRequestResponse
    {
        [JsonProperty(PropertyName = "success")]
        public bool success;


    }

    /// <summary>
    /// OptIn limits JSON to members tagged with JsonProperty, which here is all five fields.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CVDRBackupApproval
    {
        [JsonProperty(PropertyName = "request_id")]
        public int requestId;

        [DefaultValue(0)]
        [JsonProperty(PropertyName = "company_id")]
        public int companyId;

        [JsonProperty(PropertyName = "approval_type")]
        public CVDRBackupApprovalStatus approvalType;

        /// <summary>
        /// Populate with a null default means that when validity is missing from the JSON the field
        /// is set to null, so an absent validity and an explicit null read the same way.
        /// </summary>
        [DefaultValue((string)null)]
        [JsonProperty(PropertyName = "validity", DefaultValueHandling = DefaultValueHandling.Populate)]
        public DateTime? validity;

        [JsonProperty(PropertyName = "comments")]
        public string comments;
    }

    public class CVDRBackupApprovalResponse
    {
        [JsonProperty(PropertyName = "success")]
        public bool success;


    }

    /// <summary>
    /// Result assembled after acting on a request; it has no JSON attributes, so if it is
    /// serialized, Newtonsoft uses the field names as written, while returnCode and errorMsg stay
    /// excluded through the base class.
    /// </summary>
    public class CVDRBackupRequestActionResponse : CVDRBackupBase
    {
        public int requestId;
        public User requestor;
        public User approver;
        public string CVApproverAlias;
        public string webconsoleUrl;
        public int companyId;
        public string commcellId;
        public int setId;
        public string setName;
        public DateTime? validity;
        public string comments;
    }

    /// <summary>
    /// A page of access requests; with OptIn, only the approver flag, pagination and the request
    /// list are read or written, and success stays local.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CVDRBackupRequests
    {
        [JsonProperty(PropertyName = "approver")]
        public bool approver;

        [JsonProperty(PropertyName = "pagination")]
        public PageInfo pages;

        [JsonProperty(PropertyName = "requests")]
        public List<AccessRequest> requests;

        [JsonIgnore]
        public bool success;

        /// <summary>
        /// Defaults to an empty request list and both flags false, so a result that is never filled
        /// reads as unsuccessful with nothing to show.
        /// </summary>
        public CVDRBackupRequests()
        {
            requests = new List<AccessRequest>();
            approver = false;
            success = false;
        }
    }

    /// <summary>
    /// One access request as listed; all times are kept as the strings received.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AccessRequest
    {
        [JsonProperty(PropertyName = "request_id")]
        public int requestId;
        
        
        [JsonProperty(PropertyName = "requestor")]
        public User requestor;

        [JsonProperty(PropertyName = "requestor_comments")]
        public string requestorComments;
            
        [JsonProperty(PropertyName = "requested_time")]
        public string requestedTime;
            
        [JsonProperty(PropertyName = "approval_status")]
        public CVDRBackupApprovalStatus approvalStatus;
        
        [JsonProperty(PropertyName = "approver")]
        public User approver;

        [JsonProperty(PropertyName = "approver_comments")]
        public string approverComments;
            
        [JsonProperty(PropertyName = "approval_time")]
        public string approvalTime;
            
        [JsonProperty(PropertyName = "valid_upto")]
        public string validUpto;
            
        [JsonProperty(PropertyName = "first_access_time")]
        public string firstAccessTime;

        [JsonProperty(PropertyName = "company_name")]
        public string companyName;
        
        [JsonProperty(PropertyName = "company_id")]
        public int companyId;
        
        [JsonProperty(PropertyName = "commcell_id")]
        public string commcellId;
        
        [JsonProperty(PropertyName = "set_name")]
        public string setName;
        
        /// <summary>
        /// requestFlags and approvalFlags are excluded from JSON and are only ever set in code.
        /// </summary>
        [JsonIgnore]
        public int requestFlags;
        
        [JsonIgnore]
        public int approvalFlags;
    }

    public class User
    {
        [JsonProperty(PropertyName = "name")]
        public string name {get; set;}

        [JsonProperty(PropertyName = "email")]
        public string email {get; set;}

        /// <summary>
        /// Never read from or written to JSON; it stays false unless code sets it.
        /// </summary>
        [DefaultValue(false)]
        [JsonIgnore]
        public bool isCVEmployee {get; set;}
    }

    public class PageInfo
    {
        [JsonProperty(PropertyName = "total_entries")]
        public int totalEntries;

        /// <summary>
        /// Nullable, so a missing or null next_page stays null instead of turning into 0.
        /// </summary>
        [JsonProperty(PropertyName = "next_page")]
        public int? nextPage;

        [JsonProperty(PropertyName = "last_page")]
        public int lastPage;
    }

    /// <summary>
    /// XML input for the setup step, serialized as an inputs root with no namespace and one child
    /// element per property, named after that property.
    /// </summary>
    [XmlRoot("inputs", Namespace = "", IsNullable = false)]
    [Serializable()]
    public class CVDRBackupSetupRequest
    {
        [XmlElement()]
        public string CommcellGUID { get; set; }
        
        [XmlElement()]
        public string SetID { get; set; }
        
        [XmlElement()]
        public int JobId { get; set; }
        
        [XmlElement()]
        public int BackupLevel { get; set; }
        
        [XmlElement()]
        public int FullJobId { get; set; }
        
        [XmlElement()]
        public int IsEvalCommcell { get; set; }
    }

    [XmlRoot("outputs", Namespace = "", IsNullable = false)]
    [Serializable()]
    public class CVDRBackupSetupResponse
    {
        [XmlElement()]
        public string AzureSASServiceURL { get; set; }
        
        [XmlElement()]
        public string AzureSASToken { get; set; }
        
        [XmlElement()]
        public string errorMessage { get; set; }

        [XmlElement()]
        public string evalCommCellMessage { get; set; }

        [XmlElement()]
        public Boolean isEvalCommCellUploadEnabled { get; set; }

        /// <summary>
        /// Follows the XmlSerializer Specified convention: while false, isEvalCommCellUploadEnabled
        /// is left out of the XML, and on reading it becomes true only when that element is
        /// present.
        /// </summary>
        [XmlIgnore()]
        public bool isEvalCommCellUploadEnabledSpecified { get; set; }
    }

    [XmlRoot("inputs", Namespace = "", IsNullable = false)]
    [Serializable()]
    public class CVDRBackupFinaizeRequest
    {
        [XmlElement()]
        public string CommcellGUID { get; set; }

        [XmlElement()]
        public int JobId { get; set; }

        [XmlElement()]
        public int BackupLevel { get; set; }

        /// <summary>
        /// XmlElement on a list writes each item as its own repeated FileName element with no
        /// wrapping element, and the same holds for FileSize and FullFilePath; a null list writes
        /// no elements.
        /// </summary>
        [XmlElement()]
        public List<String> FileName { get; set; }
 
        [XmlElement()]
        public List<String> FileSize { get; set; }
        
        [XmlElement()]
        public List<String> FullFilePath { get; set; }        
    }

    [XmlRoot("outputs", Namespace = "", IsNullable = false)]
    [Serializable()]
    public class CVDRBackupFinalizeResponse
    {
        /// <summary>
        /// Ignored by XmlSerializer, so a duplicate is flagged only inside the process.
        /// </summary>
        [XmlIgnore()]
        public bool isDuplicateRequest;

        [XmlElement()]
        public string errorMessage { get; set; }

        [XmlElement()]
        public Boolean isSuccess { get; set; }

        [XmlIgnore()]
        public bool isSuccessSpecified { get; set; }


        public CVDRBackupFinalizeResponse()
        {
            // Setting the Specified flag here means isSuccess always appears in the XML, so a
            // false result is written as false rather than dropped.
            isSuccessSpecified = true;
        }

    }

    /// <summary>
    /// License lookup result, carrying the commcell id both as an int and as a hex string, the
    /// number of copies to retain and the storage account to use; licenseFound starts false.
    /// </summary>
    public class CVDRBackupLicenseInfo : CVDRBackupBase
    {
        public string companyName;
        public string commcellIdHex;
        public int commcellId;
        public int copiesToRetain;
        public CVDRBackupAzureAccountInfo azureAccount;

        [DefaultValue(false)]
        public bool licenseFound;
    }

    /// <summary>
    /// Storage account details: name, secret key and SAS token, held as plain strings.
    /// </summary>
    public class CVDRBackupAzureAccountInfo
    {
        public string accountName { get; set; }
        public string secretKey { get; set; }
        public string SASToken { get; set; }
    }

}
