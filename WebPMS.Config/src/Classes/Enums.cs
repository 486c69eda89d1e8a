/*
 * Numeric codes for SNMP alarms and traps; every enum here except eTrapLevel starts at 1 and
 * counts up, so DBAccess is 2.
 */
namespace WebPMS.Classes
{
    public enum SNMPCodes { SQL_CON = 1, DBAccess, HTTP_GET_TIME, DB_USERINFO_ERROR, DB_MVIEW_ERROR, DB_VIEW_ERROR, DB_TYPE_ERROR, DB_SEQ_ERROR, DB_TBL_ERROR, OTP_SVC_ERROR }

    public enum eTrap { DBACCESS_SUCCESS = 1, DBACCESS_FAILURE, DBGENERAL_SUCCESS, DBGENERAL_FAILURE, MODIFY_GROUPUSER, MODIFY_GROUPUSER_CRITICAL }

    public enum eTrapHttp { HTTP_WAPPUSH_FAILED = 1, HTTP_TEXTPUSH_FAILED }

    public enum eTrapEvent { WebPMSErrors = 1, UserManagement, DBQueryErrors, OTPService }

    /// <summary>Spellings of one level share its value: success clears an alarm, critical raises it.</summary>
    public enum eTrapLevel
    {
        /// <summary>
        /// Because the aliases share a value, ToString on a level may give any of its spellings,
        /// not the one written in the code.
        /// </summary>
        SUCCESS = 0, Info = SUCCESS, INFO = SUCCESS,
        CRITICAL = 1, Critical = CRITICAL, ERROR = CRITICAL
    }
}
