/*
 * Drives MemberRights end to end. Rights bags are created by the head-office user, bought for
 * members inserted straight through the DAL, then listed, exchanged, printed and pushed. The ERP
 * side is checked by GET requests to the ErpUrl setting. Each test instance has its own platform
 * company code, and the Head and Store users carry it with branch ids 100, 101 and 102, which the
 * access-control asserts turn on. Work that finishes later is polled for with WaitFor.
 * SetAccessControl inserts the company's extended config, after which visibility and exchange
 * depend on the shop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NewMem.BLL;
using NewMem.DAL;
using NewMem.Model;
using MiniExcelLibs;
using NewMem.utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NewMem.Tests
{
    /// <summary>
    /// Rights bags, a member's bags and vouchers, their exchange, exchange orders and points, QR codes.
    /// </summary>
    public class MemberRightsTests
    {
        private readonly MemberRights rights = new MemberRights();
        /// <summary>
        /// Built once per test instance, so bag names, sale counts and the ERP lists for this code
        /// start empty in every test.
        /// </summary>
        private readonly string comCode = TestData.NewPlatformCompany();

        /// <summary>
        /// IsBranch 0 marks head office and 1 a store. With access control on, head office has to
        /// name a ShopId, while store users see only their own BranchId. A fresh object is built on
        /// every read.
        /// </summary>
        private UserInfo Head => new UserInfo { Id = 110, CompanyCode = comCode, Real = "张伟", BranchId = 100, BranchName = "新美总部", IsBranch = 0 };

        private UserInfo Store(int branchId)
        {
            // Any branch id other than 101 yields the store-102 user, so only 101 and 102 mean
            // anything here.
            return branchId == 101
                ? new UserInfo { Id = 111, CompanyCode = comCode, Real = "李娜", BranchId = 101, BranchName = "人民广场店", IsBranch = 1 }
                : new UserInfo { Id = 113, CompanyCode = comCode, Real = "刘洋", BranchId = 102, BranchName = "徐家汇店", IsBranch = 1 };
        }

        private static string Message(string result)
        {
            return (string)TestData.Parse(result)["Message"];
        }

        private static JToken Data(string result)
        {
            return TestData.Parse(result)["Data"];
        }

        private string AddBag(string name)
        {
            // Every bag has the same contents: two of product 130, a 0.9 discount on category 120,
            // and two vouchers of face value 10 for all categories (CateId 0). It is priced 199
            // and valid for 365 days, and the later asserts depend on these numbers.
            return rights.RightsBagAdd(Head, new JObject
            {
                { "Name", name }, { "Price", 199 }, { "ValidDate", 365 },
                { "Services", new JArray { new JObject { { "ProId", 130 }, { "ProName", "玻尿酸精华液" }, { "Count", 2 } } } },
                { "DiscountRules", new JArray { new JObject { { "CateId", 120 }, { "CateName", "护肤" }, { "Discount", 0.9 } } } },
                { "Vouchers", new JArray { new JObject { { "FaceValue", 10 }, { "CateId", 0 }, { "CateName", "全品类" }, { "Count", 2 } } } }
            });
        }

        private JArray Bags()
        {
            return (JArray)Data(rights.RightsBagList(Head, new JObject()))["Data"];
        }

        private JObject NewBag(string name = "尊享年卡")
        {
            Assert.Equal(0, TestData.Status(AddBag(name)));
            // Reads the stored row back by name to get its Id (used for view, update, delete and
            // exchange) and its ProId (used for buying and the ERP product).
            return (JObject)Bags().First(b => (string)b["Name"] == name);
        }

        private int AddMember(string realName, string phone, decimal points = 0)
        {
            // The insert skips the business checks. The phone doubles as card number and OpenId
            // suffix, so a distinct phone per test keeps members apart.
            var info = new MemberInfo { CompanyCode = comCode, RealName = realName, Phone = phone, VipCardNum = phone, Points = points, OpenId = "o-" + phone };
            return Convert.ToInt32(DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(info));
        }

        private void Buy(JObject bag, int memberId, int shopId = 101)
        {
            // The purchase names the bag by ProId, not Id, and uses a random ten-character order
            // code so repeated buys never clash. shopId 0 sends an empty shop name, and the access
            // test shows such a bag is then visible to every store.
            var para = new JObject { { "proId", (int)bag["ProId"] }, { "memberId", memberId }, { "source", 1 }, { "orderCode", "B" + Guid.NewGuid().ToString("N").Substring(0, 10) }, { "shopId", shopId }, { "shopName", shopId == 0 ? "" : "人民广场店" } };
            // Status 0 is asserted even for an unknown ProId, which the purchase test relies on.
            Assert.Equal(0, TestData.Status(rights.RightsBagBuy(Head, para)));
        }

        private JArray MyBags(UserInfo user, int memberId, int shopId = 0)
        {
            // ShopId 0 asks for no shop. Once access control is on, head office gets an exception
            // with it.
            return (JArray)Data(rights.MyRightsBag(user, new JObject { { "Id", memberId }, { "ShopId", shopId } }))["Data"];
        }

        private void SetAccessControl()
        {
            // This inserts rather than updates, so each test calls it at most once, after the
            // checks meant to run with access control off.
            DALFactory<CompanyExtendedConfig>.Instance.Insert(new CompanyExtendedConfigInfo { CompanyCode = comCode, AccessControl = 1 });
        }

        private JArray Platform(string what)
        {
            // what names the ERP list to read (products, orders or tmpMsgs), filtered by this
            // test's company code.
            return (JArray)JObject.Parse(HttpHelper.Get(Commons.App("ErpUrl") + what + "?companyCode=" + comCode))["Data"];
        }

        /// <summary>
        /// Waits for the work MemberRights leaves to a background task.
        /// </summary>
        private static T WaitFor<T>(Func<T> get, Func<T, bool> done)
        {
            var value = get();
            // Polls at most 50 times, 100 ms apart (about five seconds). It returns the last value
            // even if done never held, so the caller's assert reports the failure.
            for (int i = 0; i < 50 && !done(value); i++)
            {
                Thread.Sleep(100);
                value = get();
            }
            return value;
        }

        private JObject Exchange(UserInfo user, int memberId, JObject bag, string bagUid, int proId = 130, string remark = "")
        {
            // BagId is the bag's Id even though the purchase used its ProId. proId picks which
            // service inside the bag to exchange.
            return TestData.Parse(rights.RightExchange(user, new JObject { { "Id", memberId }, { "BagId", (int)bag["Id"] }, { "ProId", proId }, { "BagUid", bagUid }, { "Remark", remark } }));
        }

        [Fact]
        public void BagsAreAddedListedViewedUpdatedAndDeleted()
        {
            var bag = NewBag();
            // A second bag with the same name is refused.
            Assert.Equal("会员特权已存在", Message(AddBag("尊享年卡")));
            // This name belongs to a product the ERP already has, so the add is refused as well.
            Assert.Equal("该会员特权在ERP中存在，无法添加", Message(AddBag("保湿面膜")));
            // Neither refused add left a row behind.
            Assert.Single(Bags());
            Assert.Equal(0, (int)bag["SaleCount"]);
            Assert.Equal(130, (int)bag["Services"][0]["ProId"]);
            // Adding a bag also creates an ERP product with the bag's ProId and name.
            Assert.Contains(Platform("products"), p => (int)p["ProId"] == (int)bag["ProId"] && (string)p["ProName"] == "尊享年卡");
            // GetAllServices returns both the bag's own product and the service product it
            // contains.
            var services = (JArray)Data(rights.GetAllServices(Head, new JObject()));
            Assert.Contains(services, s => (int)s["ProId"] == (int)bag["ProId"]);
            Assert.Contains(services, s => (string)s["ProName"] == "玻尿酸精华液");

            // An edit sends back the bag as viewed, vouchers with their Ids.
            var view = (JObject)Data(rights.RightsBagView(Head, new JObject { { "Id", (int)bag["Id"] } }));
            Assert.Equal(0.9m, (decimal)view["DiscountRules"][0]["Discount"]);
            // The voucher Id is kept to show, after the update, that vouchers are replaced by new
            // rows rather than edited in place.
            var oldVoucherId = (int)view["Vouchers"][0]["Id"];
            view["Name"] = "尊享年卡Plus";
            view["Vouchers"][0]["FaceValue"] = 20;
            Assert.Equal(0, TestData.Status(rights.RightsBagUpdate(Head, view)));
            view = (JObject)Data(rights.RightsBagView(Head, new JObject { { "Id", (int)bag["Id"] } }));
            Assert.Equal("尊享年卡Plus", (string)view["Name"]);
            Assert.NotEqual(oldVoucherId, (int)view["Vouchers"][0]["Id"]);
            Assert.Equal(20, (int)view["Vouchers"][0]["FaceValue"]);
            // The rename reaches the ERP product too.
            Assert.Contains(Platform("products"), p => (int)p["ProId"] == (int)bag["ProId"] && (string)p["ProName"] == "尊享年卡Plus");

            var other = NewBag("次卡");
            other["Name"] = "尊享年卡Plus";
            // Renaming the second bag to the first bag's new name is refused as a duplicate.
            Assert.Equal("会员特权已存在", Message(rights.RightsBagUpdate(Head, other)));
            // another company's staff can neither change nor delete it
            var stranger = new UserInfo { Id = 210, CompanyCode = TestData.NewPlatformCompany(), Real = "赵磊" };
            // For another company the bag reads as not existing, both on update and on delete.
            Assert.Equal((int)StatusEnum.不存在, TestData.Status(rights.RightsBagUpdate(stranger, other)));
            Assert.Equal((int)StatusEnum.不存在, TestData.Status(rights.RightsBagDelete(stranger, new JObject { { "Id", (int)other["Id"] } })));
            // Deleting a bag also removes its ERP product, as the next line checks.
            Assert.Equal(0, TestData.Status(rights.RightsBagDelete(Head, new JObject { { "Id", (int)other["Id"] } })));
            Assert.DoesNotContain(Platform("products"), p => (int)p["ProId"] == (int)other["ProId"]);
            Assert.Single(Bags());

            // A bag a member has bought can be neither changed nor deleted.
            Buy(bag, AddMember("王小明", "13900000001"));
            // The purchase raises SaleCount from 0 to 1, and that is what blocks the update and
            // delete that follow.
            Assert.Equal(1, (int)Bags()[0]["SaleCount"]);
            Assert.Equal("会员特权已正常出售，无法修改", Message(rights.RightsBagUpdate(Head, view)));
            Assert.Equal("会员特权已正常出售，无法删除", Message(rights.RightsBagDelete(Head, new JObject { { "Id", (int)bag["Id"] } })));
            // The refused delete leaves the ERP product in place.
            Assert.Contains(Platform("products"), p => (int)p["ProId"] == (int)bag["ProId"]);
        }

        [Fact]
        public void BoughtBagGivesItsRightsAndVouchers()
        {
            var bag = NewBag();
            var memberId = AddMember("王小明", "13900000002");
            Buy(bag, memberId);
            // A purchase of an unknown ProId still returns status 0 but adds no bag, so the member
            // keeps exactly one.
            Buy(new JObject { { "ProId", 999999 } }, memberId);
            var mine = MyBags(Head, memberId);
            var myBag = (JObject)Assert.Single(mine);
            Assert.Equal("尊享年卡", (string)myBag["BagName"]);
            var r = (JArray)myBag["Rights"];
            // Rights come back as discount, then service, then voucher, so indexes 0, 1 and 2
            // below pick each kind.
            Assert.Equal(new[] { "折扣", "会员服务", "代金券" }, r.Select(x => (string)x["Type"]));
            Assert.Equal(0.9m, (decimal)r[0]["Discount"]);
            Assert.Equal(2, (int)r[1]["TotalCount"]);
            Assert.Equal(2, (int)r[1]["RestCount"]);
            // The voucher name joins the bag name with the face value of 10.
            Assert.Equal("尊享年卡-10元代金券", (string)r[2]["VoucherName"]);
            Assert.Equal(2, (int)r[2]["VouchersCount"]);
            Assert.Equal(2, (int)r[2]["VouchersRestCount"]);
            // The expiry follows the bag's 365-day validity, so it lies more than 364 days ahead.
            Assert.True((DateTime)r[1]["ExpireDate"] > DateTime.Now.AddDays(364));

            // Keys finds the purchase by the member's phone. The StartDate of tomorrow two lines
            // down finds none, because the purchase was made today.
            var list = (JObject)Data(rights.UserRightsBagList(Head, new JObject { { "Keys", "13900000002" } }));
            Assert.Equal(1, (int)list["TotalRows"]);
            Assert.Equal("王小明", (string)list["Data"][0]["RealName"]);
            Assert.Equal(199m, (decimal)list["Data"][0]["Price"]);
            Assert.Equal(0, (int)Data(rights.UserRightsBagList(Head, new JObject { { "StartDate", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") } }))["TotalRows"]);

            // A voucher used at the till shows in its use record and leaves one.
            var voucherId = (int)r[2]["VoucherId"];
            // The use is written straight to the voucher row through the DAL, with Status 3 and
            // order S001, so the use record and the rest count can be checked without a sale.
            var used = new SearchCondition().AddCondition("MemberId", memberId.ToString()).AddCondition("VoucherId", voucherId.ToString());
            var first = DALFactory<MemberUserVouchers>.Instance.List(used.ConditionStr)[0];
            DALFactory<MemberUserVouchers>.Instance.Update(new JObject { { "Id", first.Id }, { "Status", 3 }, { "UseOrder", "S001" } }.ToString());
            var records = (JObject)Data(rights.VoucherUseRecord(Head, new JObject { { "Id", memberId }, { "VoucherId", voucherId }, { "BagUid", (string)myBag["BagUid"] } }));
            Assert.Equal(1, (int)records["TotalRows"]);
            Assert.Equal("S001", (string)records["Data"][0]["UseOrder"]);
            Assert.Equal(first.VoucherNum, (string)records["Data"][0]["VoucherNum"]);
            // One of the two vouchers is now used, so the rest count falls from 2 to 1.
            Assert.Equal(1, (int)MyBags(Head, memberId)[0]["Rights"][2]["VouchersRestCount"]);
        }

        [Fact]
        public void BagsAreSeenOnlyByTheirShopUnderAccessControl()
        {
            var bag = NewBag();
            var memberId = AddMember("王小明", "13900000003");
            Buy(bag, memberId, 101);
            // Before the config row exists, head office sees the bag without naming a shop.
            Assert.Single(MyBags(Head, memberId));
            SetAccessControl();
            Assert.Equal("您没有操作权限", Assert.Throws<MyException>(() => MyBags(Head, memberId)).Message);
            // Head office sees it through shop 101, where it was bought, but not through 102.
            Assert.Single(MyBags(Head, memberId, 101));
            Assert.Empty(MyBags(Head, memberId, 102));
            Assert.Single(MyBags(Store(101), memberId));
            Assert.Empty(MyBags(Store(102), memberId));
            // This bag is bought with shop 0 and has no shop, so store 102 now sees it in
            // MyRightsBag.
            Buy(bag, memberId, 0);
            Assert.Single(MyBags(Store(102), memberId));
            // Head office counts both purchases and store 101 counts its own one. Store 102 counts
            // none, so the shop-less bag it can see in MyRightsBag is still not in its list.
            Assert.Equal(2, (int)Data(rights.UserRightsBagList(Head, new JObject()))["TotalRows"]);
            Assert.Equal(1, (int)Data(rights.UserRightsBagList(Store(101), new JObject()))["TotalRows"]);
            Assert.Equal(0, (int)Data(rights.UserRightsBagList(Store(102), new JObject()))["TotalRows"]);
        }

        [Fact]
        public void RightsAreExchangedRecordedPrintedAndPushed()
        {
            var bag = NewBag();
            var memberId = AddMember("王小明", "13900000004");
            Buy(bag, memberId);
            var bagUid = (string)MyBags(Head, memberId)[0]["BagUid"];

            // The store user exchanges one of the two services, bringing the rest count from 2 to
            // 1.
            Assert.Equal(0, (int)Exchange(Store(101), memberId, bag, bagUid, remark: "首次")["ResponseId"]);
            Assert.Equal(1, (int)MyBags(Head, memberId)[0]["Rights"][1]["RestCount"]);
            var record = (JObject)Data(rights.RightExchangeRecord(Head, new JObject { { "Id", memberId }, { "BagId", (int)bag["Id"] }, { "ProId", 130 }, { "BagUid", bagUid } }));
            Assert.Equal(1, (int)record["TotalRows"]);
            var order = (string)record["Data"][0]["ExchangeOrder"];
            // The exchange order code starts with 611, and the pushed ERP order below carries
            // PartnerId 611.
            Assert.StartsWith("611", order);
            Assert.Equal("李娜", (string)record["Data"][0]["UserNameAdded"]);
            Assert.Equal("首次", (string)record["Data"][0]["Remark"]);

            // The ERP order and the message arrive later, so each list is polled until the
            // expected entry appears.
            var pushed = WaitFor(() => Platform("orders"), o => o.Any(x => (string)x["OrderCode"] == order));
            var erpOrder = pushed.Single(x => (string)x["OrderCode"] == order);
            Assert.Equal(611, (int)erpOrder["PartnerId"]);
            Assert.Equal(130, (int)erpOrder["Details"][0]["ProId"]);
            var msgs = WaitFor(() => Platform("tmpMsgs"), m => m.Any(x => (string)x["Type"] == "CheckCode"));
            Assert.Equal("礼包商品核销", (string)msgs.Single(x => (string)x["Type"] == "CheckCode")["Title"]);

            // The second exchange uses the last service. A third one fails because the rest count
            // is now 0.
            Assert.Equal(0, (int)Exchange(Store(101), memberId, bag, bagUid)["ResponseId"]);
            Assert.Equal("权益兑换失败", (string)Exchange(Store(101), memberId, bag, bagUid)["Message"]);
            Assert.Equal(0, (int)MyBags(Head, memberId)[0]["Rights"][1]["RestCount"]);
            // Product 131 is not among the bag's services, so no right is found.
            Assert.Equal("未找到相关的权益", (string)Exchange(Store(101), memberId, bag, bagUid, 131)["Message"]);
            var printed = (JArray)Data(rights.PrintRightExchangeRecord(Head, new JObject { { "Id", memberId }, { "BagId", (int)bag["Id"] }, { "ProId", 130 }, { "BagUid", bagUid } }));
            var html = (string)printed[0]["PrintContent"];
            Assert.StartsWith("<h3 align=\"center\">玻尿酸精华液 核销记录</h3>", html);
            // Splitting on the loop row marker gives one piece more than there are rows, so a
            // result of 2 means one row per exchange.
            Assert.Equal(2, html.Split("<tr class=\"loop\">").Length - 1);
            Assert.Contains("<td>" + order + "</td>", html);
            Assert.DoesNotContain("{", html);
            // Each exchange writes its own exchange order, so two exchanges give two rows for this
            // member.
            Assert.Equal(2, DALFactory<NewMem.DAL.MemberExchangeOrder>.Instance.Count(new SearchCondition().AddCondition("MemberId", memberId.ToString()).ConditionStr));

            // Under access control only the bag's own shop may exchange.
            SetAccessControl();
            // Store 102 did not sell this bag, so under access control it is refused.
            Assert.Equal("您没有相关门店的操作权限", (string)Exchange(Store(102), memberId, bag, bagUid)["Message"]);
            // An unknown BagUid is reported as a missing bag, not as a missing right.
            Assert.Equal("未找到相关的权益礼包", (string)Exchange(Store(101), memberId, bag, "nobag")["Message"]);

            // Pushing an exchange again sends its order once more, now by the user who pushes.
            var useRecord = DALFactory<MemberRightsUseRecord>.Instance.FindByCondition(new SearchCondition().AddCondition("ExchangeOrder", order).ConditionStr);
            // The push is keyed by the use record's Id, which is found through the exchange order
            // code.
            Assert.Equal(0, TestData.Status(rights.RightExchangePushAgainErpOrder(Head, new JObject { { "Id", useRecord.Id.ToString() } })));
            Assert.Equal("张伟", (string)Platform("orders").Single(x => (string)x["OrderCode"] == order)["UserNameAdded"]);
            // Id 0 matches no use record, so the not-found status comes back.
            Assert.Equal((int)StatusEnum.不存在, TestData.Status(rights.RightExchangePushAgainErpOrder(Head, new JObject { { "Id", "0" } })));
        }

        [Fact]
        public void OrdersExchangesAndPointsAdjustments()
        {
            // The member starts with 10 points, which the adjustments at the end build on.
            var memberId = AddMember("王小明", "13900000005", 10);
            // Retail order R001 is written straight into consume history with one product line,
            // for the detail lookup to read back.
            DALFactory<MemberConsumeHistory>.Instance.Insert(new MemberConsumeHistoryInfo
            {
                CompanyCode = comCode, MemberId = memberId, OrderCode = "R001", Status = 2,
                Details = new JArray { new JObject { { "ProId", 131 }, { "ProName", "保湿面膜" }, { "ProPrice", 99.9 }, { "ProCount", 2 } } }.ToString()
            });
            var lines = (JArray)Data(rights.GetRetailOrderDetail(new JObject { { "Id", memberId.ToString() }, { "OrderCode", "R001" } }));
            Assert.Equal("保湿面膜", (string)lines.Single()["ProName"]);
            Assert.Equal("2", (string)lines[0]["ProCount"]);
            // An order code the member does not have gives a not-found message rather than an
            // empty list.
            Assert.Equal("未找到该订单", Message(rights.GetRetailOrderDetail(new JObject { { "Id", memberId.ToString() }, { "OrderCode", "R002" } })));

            // One right exchange, one points exchange by another member.
            var bag = NewBag();
            Buy(bag, memberId);
            Exchange(Store(101), memberId, bag, (string)MyBags(Head, memberId)[0]["BagUid"]);
            var otherId = AddMember("李小红", "13900000006", 60);
            var pros = new JArray { new JObject { { "ProId", 132 }, { "ProName", "身体乳" }, { "ProCount", 1 } }, new JObject { { "ProId", 133 }, { "ProName", "丝绒口红" }, { "ProCount", 2 } } };
            // A second member with 60 points trades 50 points for two products at store 102. This
            // supplies the points row of the exchange list.
            Assert.Equal(0, TestData.Status(new NewMem.BLL.Member().MemberPointExchange(Store(102), new JObject { { "MemberId", otherId }, { "Point", 50 }, { "Pros", pros } })));
            Func<JObject, JArray> list = para => (JArray)Data(rights.ExchangeDetailList(Head, para))["Data"];
            // With no filter both rows show. Type 1 picks the right exchange and Type 3 the points
            // exchange.
            Assert.Equal(2, list(new JObject()).Count);
            var exchanged = (JObject)list(new JObject { { "Type", 1 } }).Single();
            Assert.Equal("王小明", (string)exchanged["RealName"]);
            Assert.Equal("玻尿酸精华液", (string)exchanged["ProName"]);
            var pointsRow = (JObject)list(new JObject { { "Type", 3 } }).Single();
            // A points exchange is one row: its product ids are joined with a comma and its counts
            // summed, 1 + 2 = 3.
            Assert.Equal("132,133", (string)pointsRow["ProId"]);
            Assert.Equal(3, (int)pointsRow["ProCount"]);
            Assert.Equal(50, (int)pointsRow["Points"]);
            Assert.Equal("李小红", (string)list(new JObject { { "Keys", "13900000006" } }).Single()["RealName"]);
            Assert.Empty(list(new JObject { { "StartDate", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") } }));
            // A start and end date of today both include today's rows, so the end date covers the
            // whole day.
            Assert.Equal(2, list(new JObject { { "StartDate", DateTime.Today.ToString("yyyy-MM-dd") }, { "EndDate", DateTime.Today.ToString("yyyy-MM-dd") } }).Count);
            var file = (string)Data(rights.ExchangeDetailListExport(Head, new JObject { { "Type", 1 } }));
            // The export returns a path relative to the app's base directory, read back here with
            // the first row as header.
            var row = (IDictionary<string, object>)MiniExcel.Query(Path.Combine(AppContext.BaseDirectory, file), useHeaderRow: true).Single();
            Assert.Equal("王小明", row["姓名"]);
            // The card-number column holds the phone because AddMember uses the phone as
            // VipCardNum. Convert.ToString copes with the cell being read as a number.
            Assert.Equal("13900000005", Convert.ToString(row["会员卡号"]));
            Assert.Equal("玻尿酸精华液", row["兑换/核销商品"]);
            Assert.Equal("李娜", row["操作/核销人"]);
            SetAccessControl();
            // Under access control store 102 sees only the exchange made at its own store.
            Assert.Equal("李小红", (string)((JArray)Data(rights.ExchangeDetailList(Store(102), new JObject()))["Data"]).Single()["RealName"]);

            Func<int, string> adjust = points => rights.PointsAdjust(Store(101), new JObject { { "Id", memberId }, { "Points", points }, { "Reason", "补录" }, { "OrderCode", "R001" } });
            // From 10 points, a change of -20 would end at -10 and is refused. +5 gives 15 and -3
            // gives 12, the balance checked below.
            Assert.Equal("积分补录完不能为负", Message(adjust(-20)));
            Assert.Equal(0, TestData.Status(adjust(5)));
            Assert.Equal(0, TestData.Status(adjust(-3)));
            // A user of another company sees the member as not existing.
            Assert.Equal((int)StatusEnum.不存在, TestData.Status(rights.PointsAdjust(new UserInfo { CompanyCode = TestData.NewCompany() }, new JObject { { "Id", memberId }, { "Points", 1 } })));
            Assert.Equal(12m, DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(memberId.ToString()).Points);
            var history = DALFactory<MemberConsumeHistory>.Instance.List(new SearchCondition().AddCondition("MemberId", memberId.ToString()).AddCondition("Source", "3").ConditionStr);
            // Each accepted adjustment leaves one consume-history row with Source 3, in the order
            // made. The refused one leaves none.
            Assert.Equal(new[] { 5m, -3m }, history.Select(h => h.Points));
            var msg = WaitFor(() => Platform("tmpMsgs"), m => m.Any(x => (int?)x["MemberId"] == memberId));
            // Single expects exactly one message for this member, and it carries -3.
            Assert.Equal(-3, (int)msg.Single(x => (int?)x["MemberId"] == memberId)["Points"]);
        }

        [Fact]
        public void ServiceRightExchangeGivesServicePointsInsteadOfAnOrder()
        {
            var memberId = AddMember("王小明", "13900000007");
            // The config gives 5 service points for its service type, and its Id, negated, becomes
            // the BagId below.
            var configId = Convert.ToInt32(DALFactory<MemberServicePointsConfig>.Instance.InsertRetIdentity(new MemberServicePointsConfigInfo { CompanyCode = comCode, ServiceType = "面部护理", ServicePoints = 5 }));
            // A service taken on the members' pages is a bag with the negative service id; its points sit in SourceOrder.
            DALFactory<MemberUserRightsBags>.Instance.Insert(new MemberUserRightsBagsInfo { CompanyCode = comCode, MemberId = memberId, BagId = -configId, BagName = "面部护理", BagUid = "svc", ExpireDate = DateTime.Now.AddYears(3) });
            DALFactory<MemberUserRights>.Instance.Insert(new MemberUserRightsInfo { CompanyCode = comCode, MemberId = memberId, BagId = -configId, BagUid = "svc", ProName = "面部护理", TotalCount = 1, RestCount = 1, SourceOrder = "8", ExpireDate = DateTime.Now.AddYears(3) });
            var bag = new JObject { { "Id", -configId } };
            // ProId 0 is sent because this right is matched by bag and BagUid, not by a product.
            Assert.Equal(0, (int)Exchange(Store(101), memberId, bag, "svc", 0)["ResponseId"]);
            var member = WaitFor(() => DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(memberId.ToString()), m => m.ServicePoints > 0);
            // The 8 awarded matches the right's SourceOrder, not the config's 5.
            Assert.Equal(8, member.ServicePoints);
            var history = DALFactory<MemberConsumeHistory>.Instance.FindByCondition(new SearchCondition().AddCondition("MemberId", memberId.ToString()).ConditionStr);
            // The exchange is booked as consume history with Source 7 and an order code starting
            // 611. No ERP order is made, as the empty orders list confirms.
            Assert.Equal(7, history.Source);
            Assert.StartsWith("611", history.OrderCode);
            var msgs = WaitFor(() => Platform("tmpMsgs"), m => m.Any(x => (string)x["Type"] == "CheckCode"));
            Assert.Equal("服务核销", (string)msgs.Single(x => (string)x["Type"] == "CheckCode")["Title"]);
            Assert.Empty(Platform("orders"));
            // The single use has been spent, so a second exchange fails.
            Assert.Equal("权益兑换失败", (string)Exchange(Store(101), memberId, bag, "svc", 0)["Message"]);
        }

        [Fact]
        public void QrCodesCarryTheUrlAndTheCouponName()
        {
            // The URL has a query string and non-ASCII text, so the round trip checks that both
            // survive.
            const string url = "https://m.example.com/bag?id=5&c=测试";
            Assert.Equal("链接地址不能为空", Message(rights.CreateQRCode(Head, new JObject { { "Width", 200 } })));
            var path = (string)Data(rights.CreateQRCode(Head, new JObject { { "Url", url }, { "Width", 200 } }));
            // The returned path is decoded back to the exact URL that was sent.
            Assert.Equal(url, TestData.Decode(path));

            // The coupon variant refuses a missing Url first and a missing CouponName next, and
            // then encodes the same URL.
            Assert.Equal("链接地址不能为空", Message(rights.CreateWechatPayCouponQRCode(Head, new JObject { { "CouponName", "满100减20" } })));
            Assert.Equal("优惠券名称不能为空", Message(rights.CreateWechatPayCouponQRCode(Head, new JObject { { "Url", url } })));
            path = (string)Data(rights.CreateWechatPayCouponQRCode(Head, new JObject { { "Url", url }, { "CouponName", "满100减20" } }));
            Assert.Equal(url, TestData.Decode(path));
        }
    }
}
