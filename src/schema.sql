CREATE TABLE ThirdPlatformManagement (
    AutoID INTEGER PRIMARY KEY,
    KsCustomer_ID TEXT NOT NULL,
    SellerNo TEXT,
    RealUserId TEXT,
    AppKey TEXT,
    AppSecret TEXT,
    SessionKey TEXT,
    SessionKeyExpireTime TEXT,
    RefreshKey TEXT,
    RefreshKeyExpireTime TEXT,
    UpdateTime TEXT
);
CREATE TABLE Log (Title TEXT, Content TEXT, LogTime TEXT);
CREATE TABLE ApiCallLog (SellerNo TEXT, PlatformName TEXT, Method TEXT, CallTime TEXT);
