-- The stand-in's shop (stubs/data.json), keys encoded with Commons.Common.Encode.
INSERT INTO ThirdPlatformManagement (KsCustomer_ID, SellerNo, RealUserId, AppKey, AppSecret, SessionKey, SessionKeyExpireTime, RefreshKey, RefreshKeyExpireTime, UpdateTime)
VALUES ('C001', 'S001', 'wxshop0001', '8U+vwQ5hsZXeiMIPMgj5Pg==', 'sGBptJJcrhYPLomwbcdwbw==', 'DdytQGwZlexFVklRIOZDgnpWr97aMy97qkmANMMmMJc=', '2099-01-01 00:00:00',
        'u9qPsSDo/U2ys+tW2DpxfHQXRK97EV2JLnx48ca/1bI=', '2099-01-01 00:00:00', '2026-12-01 00:00:00');
