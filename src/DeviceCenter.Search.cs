using System;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;

namespace DllDeviceMan
{
    /// <summary>
    /// Search authority: a token per client session on a device connection.
    /// </summary>
    internal partial class DeviceCenter
    {
        /// <summary>
        /// data[0] is a SearchAuthority for the device. SEARCH_AUTH takes a token for the client
        /// session (m_nSessID): the device's own connection when its base token is free, else a new
        /// connection. SEARCH_AUTH_RELEASE goes on the connection of that session's token.
        /// Res_SearchAuthority answers the host.
        /// </summary>
        public int Req_SearchAuthority(RequestObj ReqObj)
        {
            SearchAuthority searchAuth = (SearchAuthority)ReqObj.m_lstData[0];
            DeviceSession DevSess = GetDeviceSession(searchAuth.Uuid);

            // Without a session SendXnsRequest answers the host NOT_LOGIN_YET.
            if (DevSess != null)
            {
                SearchToken searchToken;
                if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.SEARCH_AUTH)
                {
                    uint nCnxID = DevSess.IsEmptyBaseSearchToken() ? DevSess.m_nCnxID : GetNextCnxID();
                    searchToken = new SearchToken(nCnxID, ReqObj.m_nSessID);
                    DevSess.AddSearchToken(searchToken);
                }
                else
                {
                    searchToken = DevSess.GetSearchTokenBySessID(ReqObj.m_nSessID);
                }

                // A release for a session with no token goes on the device's own connection and
                // Res_SearchAuthority passes its answer on.
                if (searchToken != null)
                {
                    searchAuth.m_nCnxID2 = searchToken.m_nCnxID;
                }
            }

            return SendXnsRequest(XnsCmd.XNS_REQ_SEARCH_AUTHORITY, ReqObj);
        }
    }
}
