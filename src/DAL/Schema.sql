-- NewMem 数据库结构(MariaDB 10.11,代替SQL Server),可重复执行
-- 表名为实体类名去掉Info,主键Id自增

SET NAMES utf8mb4;

DROP VIEW IF EXISTS `vMemberExchangeOrder`;
DROP VIEW IF EXISTS `VMemberUserVouchers`;
DROP TABLE IF EXISTS `Member`;
DROP TABLE IF EXISTS `MemberLevel`;
DROP TABLE IF EXISTS `MemberPointRule`;
DROP TABLE IF EXISTS `MemberTags`;
DROP TABLE IF EXISTS `MemberUserTags`;
DROP TABLE IF EXISTS `MemberInShopDetail`;
DROP TABLE IF EXISTS `MemberUpdateHistory`;
DROP TABLE IF EXISTS `CompanyExtendedConfig`;
DROP TABLE IF EXISTS `MemberConsumeHistory`;
DROP TABLE IF EXISTS `MemberConsumeDetail`;
DROP TABLE IF EXISTS `MemberOrderProof`;
DROP TABLE IF EXISTS `MemberStateChangeLog`;
DROP TABLE IF EXISTS `MemberExchangeOrder`;
DROP TABLE IF EXISTS `MemberRightsBag`;
DROP TABLE IF EXISTS `MemberVouchers`;
DROP TABLE IF EXISTS `MemberUserRightsBags`;
DROP TABLE IF EXISTS `MemberUserRights`;
DROP TABLE IF EXISTS `MemberUserVouchers`;
DROP TABLE IF EXISTS `MemberRightsUseRecord`;
DROP TABLE IF EXISTS `MemberServicePointsConfig`;
DROP TABLE IF EXISTS `MsgSendHistory`;
DROP TABLE IF EXISTS `WxMaterial`;
DROP TABLE IF EXISTS `CorpArticleMaterial`;
DROP TABLE IF EXISTS `ImMsgRecord`;
DROP TABLE IF EXISTS `SysLog`;
DROP TABLE IF EXISTS `WxResponseAuthorizer`;
DROP TABLE IF EXISTS `WxFans`;
DROP TABLE IF EXISTS `WXCards`;
DROP TABLE IF EXISTS `PaySetting`;


-- 会员
CREATE TABLE `Member` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `OpenId` VARCHAR(64) NOT NULL DEFAULT '',
    `corp_user_id` VARCHAR(64) NOT NULL DEFAULT '',
    `NickName` VARCHAR(100) NOT NULL DEFAULT '',
    `AvatarUrl` VARCHAR(500) NOT NULL DEFAULT '',
    `RealName` VARCHAR(50) NOT NULL DEFAULT '',
    `Phone` VARCHAR(20) NOT NULL DEFAULT '',
    `VipCardNum` VARCHAR(50) NOT NULL DEFAULT '',
    `Gender` INT NOT NULL DEFAULT 0,
    `BirthDay` VARCHAR(20) NOT NULL DEFAULT '',
    `Age` INT NOT NULL DEFAULT 0,
    `LevelId` INT NOT NULL DEFAULT 0,
    `LevelName` VARCHAR(50) NOT NULL DEFAULT '',
    `Points` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `ServicePoints` INT NOT NULL DEFAULT 0,
    `TotalOrderMoney` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `TotalOrderCount` INT NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Source` INT NOT NULL DEFAULT 0,
    `ShopId` INT NOT NULL DEFAULT 0,
    `ShopName` VARCHAR(100) NOT NULL DEFAULT '',
    `KFId` INT NOT NULL DEFAULT 0,
    `KFName` VARCHAR(50) NOT NULL DEFAULT '',
    `Remark` VARCHAR(500) NOT NULL DEFAULT '',
    `UserIdAdded` INT NOT NULL DEFAULT 0,
    `UserNameAdded` VARCHAR(50) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `Balance` DECIMAL(18,2) NOT NULL DEFAULT 0,
    KEY `IX_Member_CompanyCode` (`CompanyCode`),
    KEY `IX_Member_Phone` (`Phone`),
    KEY `IX_Member_OpenId` (`OpenId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员等级
CREATE TABLE `MemberLevel` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `Name` VARCHAR(50) NOT NULL DEFAULT '',
    `Level` INT NOT NULL DEFAULT 0,
    `ReachMoney` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `Remark` VARCHAR(500) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberLevel_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 积分规则
CREATE TABLE `MemberPointRule` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `CateId` INT NOT NULL DEFAULT 0,
    `CateName` VARCHAR(100) NOT NULL DEFAULT '',
    `Cates` TEXT NOT NULL DEFAULT '',
    `ReachMoney` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `PointsGive` INT NOT NULL DEFAULT 0,
    `PointsGiveUpperLimit` INT NOT NULL DEFAULT 0,
    `Remark` VARCHAR(500) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberPointRule_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员标签
CREATE TABLE `MemberTags` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `Name` VARCHAR(50) NOT NULL DEFAULT '',
    `Color` VARCHAR(20) NOT NULL DEFAULT '',
    `IsShowApp` INT NOT NULL DEFAULT 0,
    `IsAuto` INT NOT NULL DEFAULT 0,
    `AutoCondition` INT NOT NULL DEFAULT 0,
    `AutoValue` INT NOT NULL DEFAULT 0,
    `IsSystem` INT NOT NULL DEFAULT 0,
    `SystemType` INT NOT NULL DEFAULT 0,
    `Weight` INT NOT NULL DEFAULT 0,
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberTags_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员的标签
CREATE TABLE `MemberUserTags` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `TagId` INT NOT NULL DEFAULT 0,
    `TagName` VARCHAR(50) NOT NULL DEFAULT '',
    `TagColor` VARCHAR(20) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberUserTags_MemberId` (`MemberId`),
    KEY `IX_MemberUserTags_TagId` (`TagId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员在门店的归属
CREATE TABLE `MemberInShopDetail` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `ShopId` INT NOT NULL DEFAULT 0,
    `ShopName` VARCHAR(100) NOT NULL DEFAULT '',
    `KFId` INT NOT NULL DEFAULT 0,
    `KFName` VARCHAR(50) NOT NULL DEFAULT '',
    `UserIdAdded` INT NOT NULL DEFAULT 0,
    `UserNameAdded` VARCHAR(50) NOT NULL DEFAULT '',
    `ServicePoints` INT NOT NULL DEFAULT 0,
    `TotalOrderCount` INT NOT NULL DEFAULT 0,
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberInShopDetail_MemberId` (`MemberId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员资料修改记录
CREATE TABLE `MemberUpdateHistory` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `UpdateContent` VARCHAR(1000) NOT NULL DEFAULT '',
    `UserIdAdded` INT NOT NULL DEFAULT 0,
    `UserNameAdded` VARCHAR(50) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberUpdateHistory_MemberId` (`MemberId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 公司扩展配置
CREATE TABLE `CompanyExtendedConfig` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `FixedLevel` INT NOT NULL DEFAULT 0,
    `AccessControl` INT NOT NULL DEFAULT 0,
    `ChangeKFWithOrder` INT NOT NULL DEFAULT 0,
    KEY `IX_CompanyExtendedConfig_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员消费及积分记录
CREATE TABLE `MemberConsumeHistory` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `MemberStatus` INT NOT NULL DEFAULT 0,
    `Phone` VARCHAR(20) NOT NULL DEFAULT '',
    `VipCardNum` VARCHAR(50) NOT NULL DEFAULT '',
    `OrderCode` VARCHAR(50) NOT NULL DEFAULT '',
    `OrderDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `OrderMoney` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `Discount` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `DepositMoney` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `Points` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `ServicePoints` INT NOT NULL DEFAULT 0,
    `Details` TEXT NOT NULL DEFAULT '',
    `Source` INT NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Remark` VARCHAR(500) NOT NULL DEFAULT '',
    `ShopId` INT NOT NULL DEFAULT 0,
    `ShopName` VARCHAR(100) NOT NULL DEFAULT '',
    `UserIdAdded` INT NOT NULL DEFAULT 0,
    `UserNameAdded` VARCHAR(50) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberConsumeHistory_MemberId` (`MemberId`),
    KEY `IX_MemberConsumeHistory_OrderCode` (`OrderCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员消费明细
CREATE TABLE `MemberConsumeDetail` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `OrderCode` VARCHAR(50) NOT NULL DEFAULT '',
    `ProId` INT NOT NULL DEFAULT 0,
    `ProName` VARCHAR(100) NOT NULL DEFAULT '',
    `ProPoints` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberConsumeDetail_MemberId` (`MemberId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员订单凭据
CREATE TABLE `MemberOrderProof` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `OrderCode` VARCHAR(50) NOT NULL DEFAULT '',
    `OrderDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `OrderMoney` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `DepositMoney` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `Details` TEXT NOT NULL DEFAULT '',
    `ShopId` INT NOT NULL DEFAULT 0,
    `ShopName` VARCHAR(100) NOT NULL DEFAULT '',
    `UserNameAdded` VARCHAR(50) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberOrderProof_OrderCode` (`OrderCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员状态变更日志
CREATE TABLE `MemberStateChangeLog` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `ExtendedId` VARCHAR(50) NOT NULL DEFAULT '',
    `ExtendedType` INT NOT NULL DEFAULT 0,
    `State` INT NOT NULL DEFAULT 0,
    `MemberType` INT NOT NULL DEFAULT 0,
    `BranchId` INT NOT NULL DEFAULT 0,
    `UserId` INT NOT NULL DEFAULT 0,
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberStateChangeLog_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 积分兑换及权益核销订单
CREATE TABLE `MemberExchangeOrder` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `OrderCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `Money` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `Points` INT NOT NULL DEFAULT 0,
    `Details` TEXT NOT NULL DEFAULT '',
    `Remark` VARCHAR(500) NOT NULL DEFAULT '',
    `PartnerId` INT NOT NULL DEFAULT 0,
    `BranchId` INT NOT NULL DEFAULT 0,
    `BranchName` VARCHAR(100) NOT NULL DEFAULT '',
    `UserIdAdded` INT NOT NULL DEFAULT 0,
    `UserNameAdded` VARCHAR(50) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberExchangeOrder_CompanyCode` (`CompanyCode`),
    KEY `IX_MemberExchangeOrder_MemberId` (`MemberId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员权益包
CREATE TABLE `MemberRightsBag` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `Name` VARCHAR(100) NOT NULL DEFAULT '',
    `Price` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `ProId` INT NOT NULL DEFAULT 0,
    `ValidDate` INT NOT NULL DEFAULT 0,
    `IsVisible` INT NOT NULL DEFAULT 0,
    `GzhBuyLimit` INT NOT NULL DEFAULT 0,
    `Services` TEXT NOT NULL DEFAULT '',
    `PointRules` TEXT NOT NULL DEFAULT '',
    `DiscountRules` TEXT NOT NULL DEFAULT '',
    `Vouchers` TEXT NOT NULL DEFAULT '',
    `OtherServices` TEXT NOT NULL DEFAULT '[]',
    `Remark` VARCHAR(500) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberRightsBag_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 权益包的优惠券
CREATE TABLE `MemberVouchers` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `BagId` INT NOT NULL DEFAULT 0,
    `BagName` VARCHAR(100) NOT NULL DEFAULT '',
    `Name` VARCHAR(100) NOT NULL DEFAULT '',
    `FaceValue` INT NOT NULL DEFAULT 0,
    `CateId` INT NOT NULL DEFAULT 0,
    `CateName` VARCHAR(100) NOT NULL DEFAULT '',
    `Remark` VARCHAR(500) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberVouchers_BagId` (`BagId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员拥有的权益包
CREATE TABLE `MemberUserRightsBags` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `BagId` INT NOT NULL DEFAULT 0,
    `BagName` VARCHAR(100) NOT NULL DEFAULT '',
    `BagUid` VARCHAR(50) NOT NULL DEFAULT '',
    `SourceOrder` VARCHAR(50) NOT NULL DEFAULT '',
    `Source` INT NOT NULL DEFAULT 0,
    `ShopId` INT NOT NULL DEFAULT 0,
    `ShopName` VARCHAR(100) NOT NULL DEFAULT '',
    `ExpireDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberUserRightsBags_MemberId` (`MemberId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员的权益
CREATE TABLE `MemberUserRights` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `BagId` INT NOT NULL DEFAULT 0,
    `BagUid` VARCHAR(50) NOT NULL DEFAULT '',
    `SourceOrder` VARCHAR(50) NOT NULL DEFAULT '',
    `ProId` INT NOT NULL DEFAULT 0,
    `ProName` VARCHAR(100) NOT NULL DEFAULT '',
    `TotalCount` INT NOT NULL DEFAULT 0,
    `RestCount` INT NOT NULL DEFAULT 0,
    `ExpireDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberUserRights_MemberId` (`MemberId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员的优惠券
CREATE TABLE `MemberUserVouchers` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `BagId` INT NOT NULL DEFAULT 0,
    `BagUid` VARCHAR(50) NOT NULL DEFAULT '',
    `SourceOrder` VARCHAR(50) NOT NULL DEFAULT '',
    `VoucherId` INT NOT NULL DEFAULT 0,
    `VoucherName` VARCHAR(100) NOT NULL DEFAULT '',
    `VoucherNum` VARCHAR(50) NOT NULL DEFAULT '',
    `Status` INT NOT NULL DEFAULT 0,
    `UseDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `UseOrder` VARCHAR(50) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberUserVouchers_MemberId` (`MemberId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 权益核销记录
CREATE TABLE `MemberRightsUseRecord` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MemberId` INT NOT NULL DEFAULT 0,
    `BagId` INT NOT NULL DEFAULT 0,
    `BagUid` VARCHAR(50) NOT NULL DEFAULT '',
    `ProId` INT NOT NULL DEFAULT 0,
    `ExchangeOrder` VARCHAR(50) NOT NULL DEFAULT '',
    `Remark` VARCHAR(500) NOT NULL DEFAULT '',
    `UserIdAdded` INT NOT NULL DEFAULT 0,
    `UserNameAdded` VARCHAR(50) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MemberRightsUseRecord_MemberId` (`MemberId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 服务积分配置
CREATE TABLE `MemberServicePointsConfig` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `ServiceType` VARCHAR(100) NOT NULL DEFAULT '',
    `ServicePoints` INT NOT NULL DEFAULT 0,
    KEY `IX_MemberServicePointsConfig_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 群发消息记录
CREATE TABLE `MsgSendHistory` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `Title` VARCHAR(200) NOT NULL DEFAULT '',
    `MsgType` VARCHAR(20) NOT NULL DEFAULT '',
    `MediaId` VARCHAR(100) NOT NULL DEFAULT '',
    `MsgId` BIGINT NOT NULL DEFAULT 0,
    `SentContent` TEXT NOT NULL DEFAULT '',
    `SentCount` INT NOT NULL DEFAULT 0,
    `ErrorCount` INT NOT NULL DEFAULT 0,
    `Result` VARCHAR(500) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_MsgSendHistory_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 微信素材
CREATE TABLE `WxMaterial` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `MediaId` VARCHAR(100) NOT NULL DEFAULT '',
    `LocalUrl` VARCHAR(500) NOT NULL DEFAULT '',
    KEY `IX_WxMaterial_MediaId` (`MediaId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 企业图文素材
CREATE TABLE `CorpArticleMaterial` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `title` VARCHAR(200) NOT NULL DEFAULT '',
    `author` VARCHAR(50) NOT NULL DEFAULT '',
    `cover_pic` VARCHAR(500) NOT NULL DEFAULT '',
    `content` MEDIUMTEXT NOT NULL DEFAULT '',
    `forward_times` INT NOT NULL DEFAULT 0,
    KEY `IX_CorpArticleMaterial_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- IM聊天记录(也是融云推送的消息)
CREATE TABLE `ImMsgRecord` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `fromUserId` VARCHAR(100) NOT NULL DEFAULT '',
    `toUserId` VARCHAR(100) NOT NULL DEFAULT '',
    `objectName` VARCHAR(50) NOT NULL DEFAULT '',
    `content` TEXT NOT NULL DEFAULT '',
    `msgTimestamp` BIGINT NOT NULL DEFAULT 0,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `FromId` VARCHAR(50) NOT NULL DEFAULT '',
    `ToId` VARCHAR(50) NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_ImMsgRecord_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 系统日志
CREATE TABLE `SysLog` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `Content` TEXT NOT NULL DEFAULT '',
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 公司授权的公众号
CREATE TABLE `WxResponseAuthorizer` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `AppId` VARCHAR(50) NOT NULL DEFAULT '',
    `Status` INT NOT NULL DEFAULT 0,
    `DateAdded` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_WxResponseAuthorizer_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 公众号粉丝
CREATE TABLE `WxFans` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `author_appid` VARCHAR(50) NOT NULL DEFAULT '',
    `OpenId` VARCHAR(64) NOT NULL DEFAULT '',
    `subscribe` INT NOT NULL DEFAULT 0,
    KEY `IX_WxFans_OpenId` (`OpenId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 会员领取的微信卡券
CREATE TABLE `WXCards` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `OpenId` VARCHAR(64) NOT NULL DEFAULT '',
    `CardId` VARCHAR(64) NOT NULL DEFAULT '',
    `Code` VARCHAR(64) NOT NULL DEFAULT '',
    `Title` VARCHAR(100) NOT NULL DEFAULT '',
    `ReduceCost` DECIMAL(18,2) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `ExpireDate` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY `IX_WXCards_OpenId` (`OpenId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 公众号支付配置
CREATE TABLE `PaySetting` (
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CompanyCode` VARCHAR(50) NOT NULL DEFAULT '',
    `AppId` VARCHAR(50) NOT NULL DEFAULT '',
    `AppSecret` VARCHAR(100) NOT NULL DEFAULT '',
    KEY `IX_PaySetting_CompanyCode` (`CompanyCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- 积分兑换及权益核销订单(含会员信息);PartnerId为兑换管理的类型:611权益核销为1,610积分兑换(门店)为3
CREATE VIEW `vMemberExchangeOrder` AS
SELECT o.`Id`, o.`CompanyCode`, o.`OrderCode`, o.`MemberId`,
    IFNULL(m.`RealName`, '') AS `RealName`,
    IFNULL(m.`Phone`, '') AS `Phone`,
    IFNULL(m.`VipCardNum`, '') AS `VIPCardNum`,
    IFNULL(l.`Name`, IFNULL(m.`LevelName`, '')) AS `LevelName`,
    m.`DateAdded` AS `JoinDate`,
    o.`Details`, o.`Points`,
    CASE o.`PartnerId` WHEN 611 THEN 1 WHEN 610 THEN 3 ELSE o.`PartnerId` END AS `PartnerId`,
    o.`BranchId`, o.`BranchName`, o.`UserNameAdded`, o.`DateAdded`
FROM `MemberExchangeOrder` o
LEFT JOIN `Member` m ON m.`Id` = o.`MemberId`
LEFT JOIN `MemberLevel` l ON l.`Id` = m.`LevelId`;

-- 会员的优惠券(含券定义)
CREATE VIEW `VMemberUserVouchers` AS
SELECT uv.`Id`, uv.`CompanyCode`, uv.`MemberId`, uv.`BagId`, uv.`BagUid`, uv.`SourceOrder`, uv.`VoucherId`,
    IF(uv.`VoucherName` = '', IFNULL(v.`Name`, ''), uv.`VoucherName`) AS `VoucherName`,
    uv.`VoucherNum`,
    IFNULL(v.`FaceValue`, 0) AS `FaceValue`,
    IFNULL(v.`CateId`, 0) AS `CateId`,
    IFNULL(v.`CateName`, '') AS `CateName`,
    uv.`Status`, uv.`UseDate`, uv.`UseOrder`, uv.`DateAdded`
FROM `MemberUserVouchers` uv
LEFT JOIN `MemberVouchers` v ON v.`Id` = uv.`VoucherId`;
