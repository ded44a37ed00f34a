/*
 * Fetches and searches video-shop orders through a JSON-over-POST API, keeping the access token
 * fresh and persisting refreshed credentials. Decrypt and SearchByReceiver each call
 * RefreshTokenGetAccessToken first and then go through CallApi, which records the call, appends
 * SessionKey as the access_token query parameter and can log traffic. Refreshing gets a component
 * token from RootUrl, exchanges RefreshKey for a new token, updates the shared _apiInfo in place
 * and writes re-encoded values back to the ThirdPlatformManagement row. API errors and exceptions
 * in the public calls are logged and turned into null or empty results.
 */
using Newtonsoft.Json;
using Torvoza.Brineren.Api.Common;
using Torvoza.Brineren.Api.Interface;
using Torvoza.Brineren.Commons;
using System;
using System.Collections.Generic;

namespace Torvoza.Brineren.Api.WeixinVideoShopSafe
{
    public class ApiEncryptClient
    {
        private readonly int DefaultApiTimeout = 3000;
        /// <summary>
        /// Method paths are appended straight after this value with no separator, so it must end
        /// with a slash to form a valid URL.
        /// </summary>
        private readonly string APIURL = Commons.Common.GetSettingsValue(Commons.ConfigSettingsEnums.APIURL);

        /// <summary>
        /// Holds plain-text credentials for this instance. A refresh mutates it, so later calls on
        /// the same instance use the new SessionKey.
        /// </summary>
        private readonly ApiInfo _apiInfo;
        public readonly JsonSerializerSettings jsetting;

        /// <summary>
        /// Sent as component_appid in the token refresh request.
        /// </summary>
        private static readonly string client_id = "YOUR_COMPONENT_APPID";

        private static readonly string RootUrl = Commons.Common.GetSettingsValue(Commons.ConfigSettingsEnums.RootUrl);

        /// <summary>
        /// 拥有完整信息的api客户端
        /// </summary>
        /// <param name="apiInfo">平台授权信息</param>
        public ApiEncryptClient(ApiInfo apiInfo)
        {
            // Values are used as given, with no decoding, so the caller must pass plain-text
            // credentials.
            _apiInfo = apiInfo;
            jsetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        public ApiEncryptClient(string ksCustomer_ID)
        {
            // The stored credential fields are encoded. They are decoded here with the global key
            // and IV, and RefreshTokenGetAccessToken encodes them again with the same pair before
            // saving, so the two sides must stay in step.
            ApiInfo apiInfo = new Common.Common().GetApiInfo(ksCustomer_ID);

            //解密后存入
            apiInfo.AppKey = Commons.Common.Decode(apiInfo.AppKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            apiInfo.AppSecret = Commons.Common.Decode(apiInfo.AppSecret, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            apiInfo.SessionKey = Commons.Common.Decode(apiInfo.SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            apiInfo.RefreshKey = Commons.Common.Decode(apiInfo.RefreshKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            _apiInfo = apiInfo;
            jsetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// 获取订单敏感信息
        /// </summary>
        /// <param name="orderId">线上订单号</param>
        /// <returns></returns>
        public orderSensitiveInfo Decrypt(string orderId)
        {
            string s = string.Empty;
            try
            {
                // Refreshing first keeps the SessionKey placed in the URL current.
                RefreshTokenGetAccessToken();
                s = Decode(orderId);

                // The template fixes the anonymous type that the response is parsed into.
                var responseObj = new
                {
                    errcode = 0,
                    errmsg = "",
                    address_info = new
                    {
                        provice_code = "",
                        city_code = "",
                        county_code = "",
                        user_name = "",
                        detail_info = "",
                        tel_number = ""
                    }
                };
                responseObj = CustomConvert.JsonToAnonymousType(s, responseObj);
                if (responseObj.errcode == 0)
                {
                    // The mobile number fills both phone fields. The province, city and county
                    // codes are parsed but not mapped, and OrderNo and EOrderID are left for the
                    // caller to set.
                    return new orderSensitiveInfo()
                    {
                        ReceiverName = responseObj.address_info.user_name,
                        ReceiverMobile = responseObj.address_info.tel_number,
                        ReceiverPhone = responseObj.address_info.tel_number,
                        ReceiverAddress = responseObj.address_info.detail_info,
                    };
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("微信视频号小店订单解密", $"解密失败，线上订单号：{orderId}，错误码：{responseObj.errcode}，错误信息：{responseObj.errmsg}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The raw response is still empty if the failure happened before the call
                // returned. Both failure paths return null, so callers must check for it.
                Torvoza.Common.Dal.Log.Instance.SaveLog("微信视频号小店订单解密", orderId + System.Environment.NewLine + s + System.Environment.NewLine + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 获取订单号列表
        /// </summary>
        /// <param name="receiver_name">收货人姓名</param>
        /// <param name="receiver_mobilePhone">收货人手机号</param>
        /// <param name="next_key">下一页的游标。首次拉取填空字符串，非首次拉取使用前一页返回值中的 next_key 。空字符串表示没有下一页。</param>
        /// <param name="pageSize">每页大小。范围：[1,100]，默认100</param>
        /// <returns></returns>
        public List<string> SearchByReceiver(string receiver_name, string receiver_mobilePhone, string next_key = "", int pageSize = 100)
        {
            var method = "channels/ec/order/search";
            // Properties serialize under their exact names, so the receiver phone key keeps its
            // mixed-case spelling in the JSON.
            var apiParams = new
            {
                receiver_info = new
                {
                    receiver_name,
                    receiver_mobilePhone
                },
                next_key,
                page_size = pageSize
            };


            var sendRequest = Newtonsoft.Json.JsonConvert.SerializeObject(apiParams);

            var s = string.Empty;
            try
            {
                RefreshTokenGetAccessToken();
                s = CallApi(method, sendRequest);
                var responseObj = new
                {
                    errcode = 0,
                    errmsg = "",
                    order_id_list = new string[0],
                    next_key = "",
                    has_more = false,
                };
                responseObj = CustomConvert.JsonToAnonymousType(s, responseObj);
                var orderIDList = new List<string>();
                if (responseObj.errcode != 0)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("微信视频号小店订单检索", $"检索失败，错误码：{responseObj.errcode}，错误信息：{responseObj.errmsg}");
                    // An API error gives an empty list, while an exception gives null, so callers
                    // can tell the two apart.
                    return orderIDList;
                }

                //如果还有下一页的，就继续检索，直到没有
                orderIDList.AddRange(responseObj.order_id_list);
                // Fetches later pages by recursion until has_more is false, next_key is blank or a
                // page comes back empty. For example, 250 matches at pageSize 100 take three calls
                // returning 100, 100 and 50 ids, and each call checks the token again. A null from
                // a deeper page makes AddRange throw, and the outer catch then returns null for
                // the whole search.
                if (responseObj.has_more && !string.IsNullOrWhiteSpace(responseObj.next_key) && responseObj.order_id_list.Length > 0)
                {
                    orderIDList.AddRange(SearchByReceiver(receiver_name, receiver_mobilePhone, responseObj.next_key, pageSize));
                }

                return orderIDList;
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("微信视频号小店订单检索", s + System.Environment.NewLine + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Does not refresh the token itself, so callers should call RefreshTokenGetAccessToken
        /// first, as Decrypt does.
        /// </summary>
        public string Decode(string order_id)
        {
            var method = "channels/ec/order/sensitiveinfo/decode";
            return CallApi(method, "{\"order_id\":\"" + order_id + "\"}");
        }

        private string CallApi(string method, IDictionary<string, object> apiParams)
        {
            return CallApi(method, Newtonsoft.Json.JsonConvert.SerializeObject(apiParams));
        }

        private string CallApi(string method, string sendRequest)
        {
            // The call is recorded for the seller before the request is sent, whatever the
            // outcome.
            Common.Common.CallApiSuccess(_apiInfo.SellerNo, "微信视频号小店", method);

            var re_url = $"{this.APIURL}{method}?access_token={_apiInfo.SessionKey}";

            var responseString = Commons.Common.PostHttpResponse(re_url, sendRequest);
            // The setting is read on every call. When it is true, the full request and response
            // are logged, which for the decode endpoint includes receiver details.
            if (CustomConvert.ToBool(Commons.Common.GetSettingsValue(Commons.ConfigSettingsEnums.ShowDebugInfo)))
                Torvoza.Common.Dal.Log.Instance.SaveLog(this.APIURL + method, "请求参数：" + sendRequest + "\r\n返回数据：" + responseString);
            return responseString;
        }

        /// <summary>
        /// 刷新token
        /// </summary>
        public void RefreshTokenGetAccessToken()
        {
            // Without AutoID there is no row to update, so the refresh is skipped and the current
            // SessionKey is used.
            if (string.IsNullOrWhiteSpace(_apiInfo.AutoID))
            {
                return;
            }

            //和授权临过期时间小于3分钟就更新token
            if ((_apiInfo.SessionKeyExpireTime - DateTime.Now).TotalMinutes >= 3)
            {
                return;
            }

            // This call is outside the try, so its failures reach the caller without being logged
            // here.
            string s = this.RefreshSessionKeyOverdue(_apiInfo.RefreshKey);

            try
            {
                Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject(s) as Newtonsoft.Json.Linq.JObject;
                // On a non-zero errcode, _apiInfo stays unchanged and the old token is used even
                // if it is about to expire.
                if (CustomConvert.ToInt32(jo["errcode"]) != 0)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("WeixinVideoShopEntity(RefreshToken)", "刷新授权时间失败:" + jo["errmsg"] + jo["errcode"]);
                    return;
                }

                // Each field is replaced only if the response contains it.
                if (jo["authorizer_access_token"] != null)
                {
                    _apiInfo.SessionKey = CustomConvert.ToString(jo["authorizer_access_token"]);
                }
                if (jo["expires_in"] != null)
                {
                    _apiInfo.SessionKeyExpireTime = DateTime.Now.AddSeconds(CustomConvert.ToInt32(jo["expires_in"]));
                }
                if (jo["authorizer_refresh_token"] != null)
                {
                    _apiInfo.RefreshKey = CustomConvert.ToString(jo["authorizer_refresh_token"]);
                    // The refresh key expiry is set locally to one year ahead, not taken from the
                    // response.
                    _apiInfo.RefreshKeyExpireTime = DateTime.Now.AddYears(1);
                }

                //pass加密
                var pass_SessionKey = Commons.Common.Encode(_apiInfo.SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                var pass_SessionKeyExpireTime = _apiInfo.SessionKeyExpireTime.ToString("yyyy-MM-dd HH:mm:ss");
                var pass_RefreshKey = Commons.Common.Encode(_apiInfo.RefreshKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                // The column list and the value list are comma-joined and matched by position, so
                // their order must stay aligned.
                var pass_RefreshKeyExpireTime = _apiInfo.RefreshKeyExpireTime.ToString("yyyy-MM-dd HH:mm:ss");

                //保存更新数据
                new Torvoza.Brineren.NewDal.KS2_Commons().UpdateTableColumnValue("ThirdPlatformManagement", "AutoID", _apiInfo.AutoID,
                    "SessionKey,SessionKeyExpireTime,RefreshKey,RefreshKeyExpireTime,UpdateTime",
                    $"{pass_SessionKey},{pass_SessionKeyExpireTime},{pass_RefreshKey},{pass_RefreshKeyExpireTime},{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}"
                    );
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("RefreshTokenGetAccessToken", ex.Message);
                // The exception is rethrown after logging, so the public callers' catch blocks log
                // it again and return null.
                throw ex;
            }
        }

        /// <summary>
        /// 所有授权和刷新token的接口迁到国内
        /// </summary>
        /// <param name="refresh_token"></param>
        /// <returns></returns>
        public string RefreshSessionKeyOverdue(string refresh_token)
        {
            //正式环境

            string componentAccessToken = Commons.Common.PostHttpResponse(RootUrl + "/ComponentAccessToken", "{}");

            // The whole response body of the ComponentAccessToken endpoint is appended as the
            // token, so that endpoint must return the bare token text.
            string url = APIURL + "cgi-bin/component/api_authorizer_token?component_access_token=" + componentAccessToken;

            var obj = new
            {
                component_appid = client_id,
                authorizer_appid = _apiInfo.RealUserId,
                authorizer_refresh_token = refresh_token
            };
            var sendRequest = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            // This refresh is recorded under the name "refresh_token".
            Common.Common.CallApiSuccess(_apiInfo.SellerNo, "微信视频号小店", "refresh_token");
            // Returns the raw response body; RefreshTokenGetAccessToken does the parsing.
            return Commons.Common.PostHttpResponse(url, sendRequest);
        }
    }
}
