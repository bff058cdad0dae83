using System.Collections.Generic;

namespace Core
{
    public interface iTradingAgent
    {
        /// <summary>
        ///     此交易商
        /// </summary>
        Broker Broker { get; set; }

        /// <summary>
        ///     此交易商的認證資訊
        /// </summary>
        AuthInformation AuthInformation { get; set; }

        /// <summary>
        ///     使用者身份證字號
        /// </summary>
        string PersonalID { get; set; }

        /// <summary>
        /// 所有帳號資訊
        /// </summary>
        List<AccountDetail> AccountInfoList { get; set; }


        /// <summary>
        /// 此連線可操作的所有帳號
        /// </summary>
        List<AccountDetail> ActiveAccounts { get; set; }
    }
}
