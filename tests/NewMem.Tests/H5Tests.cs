/*
 * Exercises the member-facing H5 business layer against a live database, Redis and the ERP HTTP
 * service. Each test builds its own company through TestData. Rows are written straight through
 * DALFactory data objects or through staff-side MemberRights calls. An H5 is then built around a
 * MemberInfo, and its JSON string results are parsed and compared with values traced from the rows
 * written. Calls that take a key store the member as JSON in Redis under it, and Session reads
 * that back. Verification codes are sent through H5 and read back from Redis, so binding and
 * buying flows run without a real SMS.
 */
using System;
using System.Linq;
using NewMem.BLL;
using NewMem.Cache;
using NewMem.DAL;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NewMem.Tests
{
    public class H5Tests
    {
        /// <summary>
        /// Shared by every instance, so Phone locks it: System.Random is not safe for concurrent
        /// use, and xUnit may run test classes in parallel.
        /// </summary>
        private static readonly Random random = new Random();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own company and its
        /// rows stay apart from those of other tests.
        /// </summary>
        private readonly string comCode = TestData.NewPlatformCompany();

        /// <summary>
        /// A member row of the test's company, loaded back as the start does.
        /// </summary>
        private MemberInfo NewMember(Action<MemberInfo> set = null)
        {
            // Phone and OpenId are random so repeated runs do not collide with rows from earlier
            // runs. The set callback runs before the insert, so callers can override these fields
            // or add others such as LevelId.
            var m = new MemberInfo { CompanyCode = comCode, OpenId = OpenId(), NickName = "小美", Phone = Phone(), DateAdded = DateTime.Now };
            set?.Invoke(m);
            var id = DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(m);
            // Reloading by the returned identity gives the caller the Id and whatever the database
            // fills in, rather than the object it built.
            return DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id.ToString());
        }

        private MemberInfo Load(int id) => DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id.ToString());

        private static string Phone()
        {
            // Eleven digits: a leading 1, one digit from 3 to 9, and a nine-digit number. For
            // example, 1 + 5 + 123456789 gives 15123456789, which passes the phone format check
            // that 12345 fails.
            lock (random)
                return "1" + random.Next(3, 10) + random.Next(100000000, 1000000000);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each call yields a new
        /// 33-character open id.
        /// </summary>
        private static string OpenId() => "o" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Reads back the member JSON that the key-taking H5 calls store under key in Redis.
        /// </summary>
        private static JObject Session(string key) => JObject.Parse(RedisHelper.Db.StringGet(key));

        /// <summary>
        /// Each (field, value) pair becomes one condition on the same SearchCondition. The finished
        /// ConditionStr is what the DAL List, FindByCondition and UpdateByCondition calls take.
        /// </summary>
        private static string Where(params (string, string)[] conditions)
        {
            var c = new SearchCondition();
            foreach (var (field, value) in conditions)
                c.AddCondition(field, value);
            return c.ConditionStr;
        }

        /// <summary>
        /// Results are JSON strings. Data picks the payload, and Message picks the text that
        /// refused calls answer with, which the tests compare exactly.
        /// </summary>
        private static JToken Data(string result) => TestData.Parse(result)["Data"];

        private static string Message(string result) => (string)TestData.Parse(result)["Message"];

        private static string SendCode(H5 h5, string phone)
        {
            // Fails the test unless the send succeeds, then takes the code H5 stored for that
            // phone; this is how tests get a valid code without a real SMS.
            Assert.Equal(0, TestData.Status(h5.SendVerifyCodeOnly(new JObject { { "Phone", phone } })));
            return RedisForVerifyCode.GetVerifyCode(phone);
        }

        [Fact]
        public void MemberHomeAndHistory()
        {
            // Level 3 is what the home page reports back as Level.
            var levelId = DALFactory<MemberLevel>.Instance.InsertRetIdentity(new MemberLevelInfo { CompanyCode = comCode, Name = "金卡", Level = 3 });
            DALFactory<CompanyExtendedConfig>.Instance.Insert(new CompanyExtendedConfigInfo { CompanyCode = comCode, AccessControl = 1 });
            // Points and ServicePoints are kept apart so the home page sum (100 + 20 = 120) can be
            // told from each. KFId 113 is the staff id that MyPersonalKF resolves below.
            var m = NewMember(x => { x.LevelId = Convert.ToInt32(levelId); x.Points = 100; x.ServicePoints = 20; x.KFId = 113; x.TotalOrderMoney = 300; });
            // one usable coupon; expired, used and another company's are not counted
            foreach (var (co, status, days) in new[] { (comCode, 0, 5), (comCode, 0, -1), (comCode, 1, 5), ("other", 0, 5) })
                DALFactory<WXCards>.Instance.Insert(new WXCardsInfo { CompanyCode = co, OpenId = m.OpenId, Title = "券", Status = status, ExpireDate = DateTime.Now.AddDays(days) });
            var h5 = new H5(m);
            string key = "h5test:" + OpenId();

            var home = Data(h5.MemberMainInfo(new JObject(), key));
            // Level comes from the level row and Points is 100 + 20. Of the four cards, only the
            // unexpired status-0 card of this company counts, giving 1.
            Assert.Equal((3, 120m, 1, 1), ((int)home["Level"], (decimal)home["Points"], (int)home["VouchersCount"], (int)home["PointsToShop"]));
            // Service points are folded into Points, not reported on their own.
            Assert.Null(home["ServicePoints"]);
            // MemberMainInfo also writes the member into the session under key.
            Assert.Equal(m.Id, (int)Session(key)["Id"]);
            // A member with no Id or OpenId gets an empty Data object rather than an error.
            Assert.Equal(new JObject(), Data(new H5(new MemberInfo { CompanyCode = comCode }).MemberMainInfo(new JObject(), key)));

            foreach (var points in new[] { 10m, 0m, -5m, 8m })
                DALFactory<MemberConsumeDetail>.Instance.Insert(new MemberConsumeDetailInfo { CompanyCode = comCode, MemberId = m.Id, ProName = "保湿面膜", ProPoints = points, DateAdded = DateTime.Now });
            // The four detail rows carry points 10, 0, -5 and 8. The zero row is left out, so
            // TotalRows is 3 while a page size of 2 returns 2. Points here is the stored 100,
            // without the 20 service points.
            var history = Data(h5.PointsHistory(new JObject { { "PageSize", 2 } }));
            Assert.Equal((3, 2, 100m), ((int)history["TotalRows"], ((JArray)history["Data"]).Count, (decimal)history["Points"]));

            var orders = DALFactory<MemberConsumeHistory>.Instance;
            string shopCode = "S" + Guid.NewGuid().ToString("N");
            // Money 90 with a discount of 10, so the preview reports 100 as OrderMoney.
            orders.Insert(new MemberConsumeHistoryInfo { CompanyCode = comCode, MemberId = m.Id, OrderCode = shopCode, OrderDate = DateTime.Now, OrderMoney = 90, Discount = 10, Status = 2, Source = 1, ShopId = 102, ShopName = "徐家汇店", UserNameAdded = "刘洋", Details = "[{\"ProName\":\"保湿面膜\"}]" });
            // listed: finished orders not from exchanges (Source 3)
            foreach (var (status, source, details) in new[] { (2, (int)OrderSourceEnum.AddFromYoudian, ""), (1, 1, "[]"), (2, 3, "兑换") })
                orders.Insert(new MemberConsumeHistoryInfo { CompanyCode = comCode, MemberId = m.Id, OrderCode = source + shopCode, OrderDate = DateTime.Now, Status = status, Source = source, Details = details });
            var list = Data(h5.OrderList(new JObject()));
            // TotalMoney is the member's stored TotalOrderMoney (300), not a sum over the orders.
            Assert.Equal(300m, (decimal)list["TotalMoney"]);
            // Of the three extra orders, the unfinished status-1 one and the Source 3 exchange are
            // dropped. The AddFromYoudian order shows a text label and the Source 1 order shows
            // its number, in the order asserted.
            Assert.Equal(new[] { "线上订单", "1" }, list["Data"].Select(o => (string)o["Source"]));

            var preview = Data(h5.OrderPreview(new JObject { { "OrderCode", shopCode } }));
            // OrderMoney is 90 + 10, the address belongs to shop 102, and the Details JSON string
            // comes back parsed into an array.
            Assert.Equal((100m, "上海市徐汇区肇嘉浜路1111号", "保湿面膜"), ((decimal)preview["OrderMoney"], (string)preview["ShopAddress"], (string)preview["Details"][0]["ProName"]));
            var another = new H5(NewMember());
            // Another member of the same company asking for this order code gets a MyException, so
            // orders are looked up per member.
            Assert.Equal("未找到订单信息", Assert.Throws<MyException>(() => another.OrderPreview(new JObject { { "OrderCode", shopCode } })).Message);

            // A timestamp down to the millisecond keeps the proof code unique across runs.
            string proofCode = "612" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            DALFactory<MemberOrderProof>.Instance.Insert(new MemberOrderProofInfo { CompanyCode = comCode, MemberId = m.Id, OrderCode = proofCode, OrderDate = DateTime.Now, OrderMoney = 298, DepositMoney = 100, ShopId = 101, ShopName = "人民广场店", UserNameAdded = "李娜", Details = "" });
            // The code is sent with a bracketed prefix and the proof is still found; the barcode
            // below holds the bare code.
            var proof = Data(h5.OrderProof(new JObject { { "OrderCode", "[预售]" + proofCode }, { "Width", 400 }, { "Height", 120 } }));
            Assert.Equal("上海市黄浦区南京东路201号", (string)proof["ShopAddress"]);
            // An empty Details string comes back as an empty array.
            Assert.Empty((JArray)proof["Details"]);
            string barCode = (string)proof["BarCode"];
            // Decoding the barcode gives the order code without its prefix.
            Assert.Equal(proofCode, TestData.Decode(barCode));
            // Proofs, like orders, are bound to the member.
            Assert.Throws<MyException>(() => another.OrderProof(new JObject { { "OrderCode", proofCode } }));

            // Page 2 of size 1 holds the second of the company's two shops, and RowId numbers rows
            // across pages.
            var shops = Data(h5.ShopList(new JObject { { "PageIndex", 2 }, { "PageSize", 1 } }));
            Assert.Equal((2, 2, "徐家汇店"), ((int)shops["TotalRows"], (int)shops["Data"].Single()["RowId"], (string)shops["Data"][0]["Name"]));

            // KFId 113 is resolved to that staff member's name and branch phone.
            var kf = Data(h5.MyPersonalKF(new JObject()));
            Assert.Equal(("刘洋", "021-64261002"), ((string)kf["RealName"], (string)kf["BranchPhone"]));
            // A member with no KFId gets an empty object.
            Assert.Equal(new JObject(), Data(new H5(NewMember()).MyPersonalKF(new JObject())));
        }

        [Fact]
        public void PhoneBindingAndProfile()
        {
            DALFactory<CompanyExtendedConfig>.Instance.Insert(new CompanyExtendedConfigInfo { CompanyCode = comCode, AccessControl = 1 });
            // The visitor has no Id and no phone: someone who opened the page but has no member
            // row yet.
            var visitor = new MemberInfo { CompanyCode = comCode, OpenId = OpenId(), NickName = "访客", KFId = 111, KFName = "李娜" };
            var h5 = new H5(visitor);
            // SendVerifyCode refuses a malformed phone, and SendVerifyCodeOnly a missing one, with
            // the same format message.
            Assert.Equal("手机号格式不正确", Message(h5.SendVerifyCode(new JObject { { "Phone", "12345" } })));
            Assert.Equal("手机号格式不正确", Message(h5.SendVerifyCodeOnly(new JObject())));
            string phone = Phone();
            Assert.Equal(0, TestData.Status(h5.SendVerifyCode(new JObject { { "Phone", phone } })));
            string code = RedisForVerifyCode.GetVerifyCode(phone);
            // The stored code is six digits.
            Assert.Matches("^[0-9]{6}$", code);
            // Both send methods share the rate limit, so either one right after a send for this
            // phone is refused as too fast.
            Assert.Equal("发送过快请稍后重试", Message(h5.SendVerifyCode(new JObject { { "Phone", phone } })));
            Assert.Equal("发送过快请稍后重试", Message(h5.SendVerifyCodeOnly(new JObject { { "Phone", phone } })));
            // A member that already has a phone cannot ask for a binding code.
            Assert.Equal("该用户已经绑定过手机号", Message(new H5(NewMember()).SendVerifyCode(new JObject { { "Phone", Phone() } })));

            string key = "h5test:" + OpenId();
            // Picks a code sure to differ from the real one.
            Assert.Equal("验证码错误", Message(h5.BindPhone(key, new JObject { { "Phone", phone }, { "VerifyCode", code == "123456" ? "654321" : "123456" } })));
            // An empty code counts as missing and gets the empty-field message, not the wrong-code
            // one.
            Assert.Equal("手机号或验证码不能为空", Message(h5.BindPhone(key, new JObject { { "Phone", phone }, { "VerifyCode", "" } })));
            Assert.Equal(0, TestData.Status(h5.BindPhone(key, new JObject { { "Phone", phone }, { "VerifyCode", code } })));
            // BindPhone inserts the visitor and sets Id on the MemberInfo handed to H5, which Load
            // uses here.
            var bound = Load(visitor.Id);
            // The phone doubles as the card number, and the open id is kept.
            Assert.Equal((phone, phone, visitor.OpenId), (bound.Phone, bound.VipCardNum, bound.OpenId));
            Assert.Equal((101, "人民广场店", (int)MemberSourceEnum.AddFromWechat), (bound.ShopId, bound.ShopName, bound.Source));
            Assert.Equal(phone, (string)Session(key)["Phone"]);
            // Exactly one shop detail row is written, carrying shop 101 and the visitor's staff id
            // 111.
            var inShop = DALFactory<MemberInShopDetail>.Instance.List(Where(("MemberId", bound.Id.ToString()))).Single();
            Assert.Equal((101, 111), (inShop.ShopId, inShop.KFId));
            // Repeating the bind for the same visitor now fails, because its open id already
            // belongs to the row just made.
            Assert.Equal("此微信号已经被其他会员绑定，请更换微信号", Message(h5.BindPhone(key, new JObject { { "Phone", phone }, { "VerifyCode", code } })));

            // a phone that already has a member: that member takes the visitor's WeChat (and shop, as the visitor came through staff 113)
            var old = NewMember(x => { x.OpenId = ""; x.VipCardNum = ""; });
            // Inserted from a JSON string, this gives the old member a shop 101 history with two
            // orders.
            DALFactory<MemberInShopDetail>.Instance.Insert(new JObject { { "CompanyCode", comCode }, { "MemberId", old.Id }, { "ShopId", 101 }, { "KFId", 111 }, { "TotalOrderCount", 2 } }.ToString());
            // This visitor came through staff 113 and carries a nickname and avatar to hand over.
            var visitor2 = new MemberInfo { CompanyCode = comCode, OpenId = OpenId(), NickName = "老会员", AvatarUrl = "http://a/b.png", KFId = 113, KFName = "刘洋" };
            var h5b = new H5(visitor2);
            // A phone whose member already has an open id is refused. The old member's phone,
            // whose open id is empty, is accepted.
            Assert.Equal("该手机号已经被其他用户使用", Message(h5b.SendVerifyCode(new JObject { { "Phone", NewMember().Phone } })));
            Assert.Equal(0, TestData.Status(h5b.SendVerifyCode(new JObject { { "Phone", old.Phone } })));
            string code2 = RedisForVerifyCode.GetVerifyCode(old.Phone);
            // Binding to an existing phone updates that member rather than inserting a new one.
            Assert.Equal(0, TestData.Status(h5b.BindPhone(key, new JObject { { "Phone", old.Phone }, { "VerifyCode", code2 } })));
            var rebound = Load(old.Id);
            // The old row takes the visitor's open id and nickname, and the phone becomes its card
            // number. Shop and staff switch to 102 and 113.
            Assert.Equal((visitor2.OpenId, "老会员", old.Phone, 102, 113), (rebound.OpenId, rebound.NickName, rebound.VipCardNum, rebound.ShopId, rebound.KFId));
            var shops = DALFactory<MemberInShopDetail>.Instance.List(Where(("MemberId", old.Id.ToString())));
            // The earlier shop 101 row stays, and a row for 102 is added.
            Assert.Equal(new[] { 101, 102 }, shops.Select(x => x.ShopId));
            // One Join state-change log is written for the old member, carrying branch 101 and
            // user 111.
            var join = DALFactory<MemberStateChangeLog>.Instance.List(Where(("ExtendedId", old.Id.ToString()), ("CompanyCode", comCode))).Single();
            Assert.Equal((101, 111, (int)EnumState.Join), (join.BranchId, join.UserId, join.State));
            // The session now holds the old member's Id.
            Assert.Equal(old.Id, (int)Session(key)["Id"]);

            // ImproveMainInfo writes Gender and BirthDay to the row and to the session.
            Assert.Equal(0, TestData.Status(new H5(rebound).ImproveMainInfo(key, new JObject { { "Gender", 2 }, { "BirthDay", "1990-05-06" } })));
            Assert.Equal((2, "1990-05-06"), (Load(old.Id).Gender, Load(old.Id).BirthDay));
            Assert.Equal("1990-05-06", (string)Session(key)["BirthDay"]);

            // ReceiveService: each missing field refused, then a new member claims the service
            var serviceId = Convert.ToInt32(DALFactory<MemberServicePointsConfig>.Instance.InsertRetIdentity(new MemberServicePointsConfigInfo { CompanyCode = comCode, ServiceType = "免费护理", ServicePoints = 30 }));
            string phone3 = Phone();
            var full = new JObject { { "Phone", phone3 }, { "VerifyCode", "1" }, { "RealName", "王小丽" }, { "BranchId", 102 }, { "BranchName", "徐家汇店" }, { "KFId", 113 }, { "KFName", "刘洋" }, { "ServiceId", serviceId }, { "CompanyCode", comCode } };
            // An empty MemberInfo: ReceiveService takes the company and member data from the
            // request instead.
            var anon = new H5(new MemberInfo());
            // Each missing field maps to its own message. Phone and VerifyCode share one, and a
            // missing BranchName reports the shop info as wrong.
            foreach (var (field, message) in new[] { ("Phone", "手机号或验证码不能为空"), ("VerifyCode", "手机号或验证码不能为空"), ("RealName", "姓名不能为空"), ("BranchName", "门店信息不正确"), ("KFId", "店员信息不正确"), ("ServiceId", "服务编号不正确"), ("CompanyCode", "公司编码不能为空") })
            {
                // Each pass removes one field from a fresh deep copy, so only that field is
                // missing and full stays whole for the later calls.
                var para = (JObject)full.DeepClone();
                para.Remove(field);
                Assert.Equal(message, Message(anon.ReceiveService(para)));
            }
            // With every field present, the placeholder code fails as wrong or expired.
            Assert.Equal("验证码错误或已失效", Message(anon.ReceiveService(full)));
            var other = (JObject)full.DeepClone();
            other["ServiceId"] = serviceId + 1000000;
            // The assignment sets a fresh phone and yields it, so the code is sent for that phone.
            // With a valid code the call reaches the service lookup, which fails on the unknown
            // id.
            other["VerifyCode"] = SendCode(anon, (string)(other["Phone"] = Phone()));
            Assert.Equal("未找到对应的服务项目", Message(anon.ReceiveService(other)));
            // Only now does full carry a real code.
            full["VerifyCode"] = SendCode(anon, phone3);
            var received = TestData.Parse(anon.ReceiveService(full));
            Assert.Equal(30, (int)received["Data"]["consumePoints"]);
            var member3 = DALFactory<NewMem.DAL.Member>.Instance.List(Where(("Phone", phone3), ("CompanyCode", comCode))).Single();
            // No member existed for phone3, so one is created with the ApplyService source, the
            // chosen staff and the real name.
            Assert.Equal(((int)MemberSourceEnum.ApplyService, 113, "王小丽"), (member3.Source, member3.KFId, member3.RealName));
            var bag = DALFactory<MemberUserRightsBags>.Instance.List(Where(("MemberId", member3.Id.ToString()))).Single();
            // The service is kept as a bag whose BagId is the negated service id and whose name is
            // the service type.
            Assert.Equal((-serviceId, "免费护理"), (bag.BagId, bag.BagName));
            var right = DALFactory<MemberUserRights>.Instance.List(Where(("BagUid", bag.BagUid))).Single();
            // One use, none spent.
            Assert.Equal((1, 1), (right.TotalCount, right.RestCount));
        }

        [Fact]
        public void PageSignatureAndAppId()
        {
            // Creates a company on the ERP service. Its Data gives the Token, used here as the
            // company code, plus the AppId and AppSecret.
            var platform = JObject.Parse(HttpHelper.Post(Commons.App("ErpUrl") + "companies", new JObject { { "CompanyCode", TestData.NewCompany() }, { "From", "C002" } }.ToString()))["Data"];
            var company = (string)platform["Token"];
            var h5 = new H5(new MemberInfo { CompanyCode = company });
            string url = "http://127.0.0.1/h5/index.html?a=1";

            // With no PaySetting row, the signature call returns an empty object.
            Assert.Equal(new JObject(), Data(h5.GetWechatSign(new JObject { { "Url", url } })));

            // The pay setting ties the company to the app id and secret.
            DALFactory<PaySetting>.Instance.Insert(new PaySettingInfo { CompanyCode = company, AppId = (string)platform["AppId"], AppSecret = (string)platform["AppSecret"] });
            var sign = Data(h5.GetWechatSign(new JObject { { "Url", url } }));
            Assert.Equal((string)platform["AppId"], (string)sign["appId"]);
            // The signature is 40 lowercase hex digits, the length of a SHA-1 hex digest.
            Assert.Matches("^[0-9a-f]{40}$", (string)sign["signature"]);

            // GetAppId answers with the same app id.
            Assert.Equal((string)platform["AppId"], (string)Data(h5.GetAppId(new JObject())));
        }

        [Fact]
        public void RightsBagsForMembers()
        {
            // bags as staff add them (MemberRights.RightsBagAdd) and give them (RightsBagBuy)
            var rights = new MemberRights();
            // The staff user who creates and gives the bags.
            var staff = new UserInfo { Id = 110, CompanyCode = comCode, Real = "张伟", BranchId = 100, BranchName = "新美总部" };
            var services = new JArray { new JObject { { "ProId", 131 }, { "ProName", "保湿面膜" }, { "Count", 2 } } };
            // Adds a bag priced 99.9 with a 0.9 discount on category 120. When vouchers is not 0,
            // it also adds one voucher line of face value 10 with that count. The Id is found by
            // name, so names must be unique within the company.
            int Bag(string name, int visible, JArray bagServices, int vouchers)
            {
                var para = new JObject { { "Name", name }, { "Price", 99.9 }, { "ValidDate", 12 }, { "IsVisible", visible }, { "Services", bagServices },
                    { "DiscountRules", new JArray { new JObject { { "CateId", 120 }, { "Discount", 0.9 } } } },
                    { "Vouchers", vouchers == 0 ? new JArray() : new JArray { new JObject { { "FaceValue", 10 }, { "Count", vouchers } } } } };
                Assert.Equal(0, TestData.Status(rights.RightsBagAdd(staff, para)));
                return DALFactory<MemberRightsBag>.Instance.FindByCondition(Where(("CompanyCode", comCode), ("Name", name))).Id;
            }
            // Two visible bags and two hidden ones; the last has vouchers but no services.
            int gold = Bag("金卡礼包", 1, services, 2);
            int silver = Bag("银卡礼包", 1, services, 0);
            Bag("隐藏礼包", 0, services, 0);
            int coupons = Bag("券礼包", 0, new JArray(), 1);
            // Only the two visible bags are listed.
            var list = Data(new H5(new MemberInfo { CompanyCode = comCode }).RightsBagList(new JObject()));
            Assert.Equal(2, (int)list["TotalRows"]);
            var listed = list["Data"].Single(b => (int)b["Id"] == gold);
            // All the bag's services are listed under Services, leaving OtherServices empty.
            Assert.Equal((0, "保湿面膜", 10), (listed["OtherServices"].Count(), (string)listed["Services"][0]["ProName"], (int)listed["Vouchers"][0]["FaceValue"]));

            var m = NewMember();
            var h5 = new H5(m);
            // Gives the bag to the member through the bag's ProId and returns the BagUid of the
            // single member bag row this makes.
            string Buy(int bagId, string orderCode, int source = 0)
            {
                int proId = DALFactory<MemberRightsBag>.Instance.FindByPrimaryKey(bagId.ToString()).ProId;
                Assert.Equal(0, TestData.Status(rights.RightsBagBuy(staff, new JObject { { "proId", proId }, { "memberId", m.Id }, { "source", source }, { "orderCode", orderCode } })));
                return DALFactory<MemberUserRightsBags>.Instance.List(Where(("MemberId", m.Id.ToString()), ("BagId", bagId.ToString()))).Single().BagUid;
            }
            string uid = Buy(gold, "O1", (int)MemberBagSource.ApplyWeChat);
            var used = DALFactory<MemberUserVouchers>.Instance.List(Where(("BagUid", uid))).First();
            // One of the two gold vouchers is marked used, so the list later shows 2 given and 1
            // left.
            DALFactory<MemberUserVouchers>.Instance.UpdateByCondition(new JObject { { "Status", (int)VouchersEnum.Used } }.ToString(), Where(("Id", used.Id.ToString())));
            // a service that ReceiveService gave has no bag row
            string uid2 = Guid.NewGuid().ToString("N");
            // BagId -5 has the negated-id form ReceiveService writes. No MemberRightsBag row
            // stands behind it, so its name comes from BagName.
            DALFactory<MemberUserRightsBags>.Instance.Insert(new MemberUserRightsBagsInfo { CompanyCode = comCode, MemberId = m.Id, BagId = -5, BagName = "免费护理", BagUid = uid2, ExpireDate = DateTime.Now.AddYears(1) });
            DALFactory<MemberUserRights>.Instance.Insert(new MemberUserRightsInfo { CompanyCode = comCode, MemberId = m.Id, BagId = -5, BagUid = uid2, ProName = "护理", TotalCount = 1, RestCount = 1 });
            // a bag of vouchers only (no services), listed first: its vouchers alone
            string uid3 = Buy(coupons, "");

            // A member with no Id and an unused open id gets an empty list.
            Assert.Empty(Data(new H5(new MemberInfo { CompanyCode = comCode, OpenId = OpenId() }).MyRightsBag(new JObject()))["Data"]);
            var mine = Data(h5.MyRightsBag(new JObject { { "PageSize", 10 } }));
            // The gold bag, the service and the voucher-only bag.
            Assert.Equal(3, (int)mine["TotalRows"]);
            // A voucher name is the bag name, a dash and the face value with its unit, as asserted
            // for 10.
            Assert.Equal(new[] { "券礼包-10元代金券" }, mine["Data"].Single(b => (string)b["BagUid"] == uid3)["Vouchers"].Select(v => (string)v["VoucherName"]));
            var service = mine["Data"].Single(b => (string)b["BagUid"] == uid2);
            // The service bag reports its BagName, and an empty expiry string even though its row
            // has an expiry date.
            Assert.Equal(("免费护理", ""), ((string)service["Name"], (string)service["ExpireDate"]));
            Assert.Equal(1, (int)service["Services"].Single()["RestCount"]);
            var goldBag = mine["Data"].Single(b => (string)b["BagUid"] == uid);
            // Source order O1 comes from the Buy call, 2 uses from the service Count, and 0.9 from
            // the bag's discount rule.
            Assert.Equal(("金卡礼包", "O1", 2, 0.9m), ((string)goldBag["Name"], (string)goldBag["SourceOrder"], (int)goldBag["Services"].Single()["RestCount"], (decimal)goldBag["DiscountRules"][0]["Discount"]));
            var voucher = goldBag["Vouchers"].Single();
            // 2 vouchers given, 1 left after the one marked used.
            Assert.Equal(("金卡礼包-10元代金券", 2, 1), ((string)voucher["VoucherName"], (int)voucher["VouchersCount"], (int)voucher["VouchersRestCount"]));

            DALFactory<WXCards>.Instance.Insert(new WXCardsInfo { CompanyCode = comCode, OpenId = m.OpenId, Title = "满100减10元券", ReduceCost = 10, ExpireDate = DateTime.Now.AddDays(3) });
            // The member's only card appears, with ReduceCost as FaceValue.
            var card = Data(h5.MyVouchers(new JObject())).Single();
            Assert.Equal(("满100减10元券", 10m), ((string)card["VoucherName"], (decimal)card["FaceValue"]));

            // Without a Url, the QR call answers with an error message.
            Assert.Equal("链接地址不能为空", Message(h5.RightsBagQRCode(new JObject())));
            string link = "http://127.0.0.1/h5/bag.html?bagId=" + gold + "&name=金卡";
            string qr = (string)Data(h5.RightsBagQRCode(new JObject { { "Url", link } }));
            // The returned QR data decodes back to the exact link.
            Assert.Equal(link, TestData.Decode(qr));

            // over the buy limit (set in the database: no job here sets it), a bag of another company, then the pay call answers unpaid
            DALFactory<MemberRightsBag>.Instance.UpdateByCondition(new JObject { { "GzhBuyLimit", 1 } }.ToString(), Where(("Id", gold.ToString())));
            // Gold was already bought once, so the limit of 1 is reached and the message states
            // it.
            Assert.Equal("您的购买次数已达到上限值(1次)", Message(h5.MemberRightsBagPay("k", new JObject { { "BagId", gold } })));
            // The bag lookup is scoped to the caller's company, so silver is not found for another
            // company.
            Assert.Equal("礼包不存在", Message(new H5(new MemberInfo { CompanyCode = "other" }).MemberRightsBagPay("k", new JObject { { "BagId", silver } })));
            var pay = Data(h5.MemberRightsBagPay("k", new JObject { { "BagId", silver } }));
            // A successful pay call answers with pay parameters whose package holds a prepay id.
            Assert.StartsWith("prepay_id=", (string)pay["package"]);
            // Single shows the pay call wrote one consume-history order for this member, and the
            // earlier staff gifts wrote none.
            var order = DALFactory<MemberConsumeHistory>.Instance.List(Where(("MemberId", m.Id.ToString()))).Single();
            Assert.Equal((99.9m, "线上购买会员特权"), (order.OrderMoney, order.Remark));
            // The order code starts with the MemberCardBag ticket type number.
            Assert.StartsWith(((int)EnumTicketType.MemberCardBag).ToString(), order.OrderCode);
            var payOrder = JObject.Parse(HttpHelper.Get(Commons.App("ErpUrl") + "pay?orderCode=" + order.OrderCode))["Data"];
            // The ERP pay order holds the price in hundredths: 99.9 gives 9990.
            Assert.Equal(9990, (int)payOrder["TotalFee"]);

            // a visitor buys: the SMS code makes the member first
            string key = "h5test:" + OpenId();
            var visitor = new H5(new MemberInfo { CompanyCode = comCode, OpenId = OpenId() });
            string phone = Phone();
            // A visitor's pay call checks the code and refuses a wrong one.
            Assert.Equal("验证码错误", Message(visitor.MemberRightsBagPay(key, new JObject { { "BagId", silver }, { "RealName", "赵敏" }, { "Phone", phone }, { "VerifyCode", "x" } })));
            string code = SendCode(visitor, phone);
            Assert.Equal(0, TestData.Status(visitor.MemberRightsBagPay(key, new JObject { { "BagId", silver }, { "RealName", "赵敏" }, { "Phone", phone }, { "VerifyCode", code } })));
            // The successful call created the member and put its Id in the session, with the web
            // source.
            var buyer = Load((int)Session(key)["Id"]);
            Assert.Equal((phone, "赵敏", (int)MemberSourceEnum.AddFromWeb), (buyer.Phone, buyer.RealName, buyer.Source));
        }
    }
}
