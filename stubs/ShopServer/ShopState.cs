// Stand-in for the shop's web server (the .aspx pages under App.pUrl): the data file, the state
// kept per device and every page's answer.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ShopServer;

public enum Reg { Unknown, AwaitingOtp, AwaitingApproval, Guest, Registered }

public class Profile
{
    public string MOBNO = "", EMAIL = "", USERNAME = "", PAR_ADD1 = "", PAR_ADD2 = "", PAR_ADD3 = "", CITY = "", PIN = "";
    public Profile Copy() => (Profile)MemberwiseClone();
}

public class Line
{
    public string PRD_CODE = "", PRD_NAME = "", IMAGENAME = "", REMARKS = "", BILLDATE = "", PRD_UNIT = "";
    public int QTY;
    public double RATE, AMT;
}

public class Order
{
    public int ORDNO;
    public string BILLDATE = "", USERNAME = "", ADDRESS = "", STATUS = "Pending", COMMENT = "";
    public List<Line> lines = new();
}

public class Otp
{
    public string Mobno, Code;
    public DateTime Expires;
    public bool ForProfile;
}

public class Device
{
    public Reg State;
    public Profile Profile = new();
    public List<Line> Cart = new();
    public List<Order> Orders = new();
    public List<string> Feedback = new();
    public Otp Otp;
    public string VerifiedMobile;
}

public class Msg { public string SUBJECT = "", MSG = ""; }
public class MainCatg { public int CCODE; public string NAME = "", PRD_IMAGE = ""; public string[] groups = { }; }
public class Catg { public int CCODE, MCATG, FAVORDER; public string CATEGORY = "", PRD_IMAGE = ""; }
public class SubCatg { public int CCODE, CATG; public string NAME = "", PRD_IMAGE = ""; }

public class Product
{
    public string PRD_CODE = "", PRD_NAME = "", IMG = "", PRD_UNIT = "", PRD_DESC = "", BACKCOLOR = "";
    public string[] IMGS = { };
    public int SUBCATG, MOQ, INNERPACK, OUTOFSTOCK;
    public double MRP, RATE, GSTTAX;
}

public class DevData { public string unid, MOBNO; public List<Order> orders = new(); }

public class ShopData
{
    public Dictionary<string, string> shop = new();
    public string SMSNO = "", sharemsg = "";
    public Msg about = new(), terms = new();
    public bool allowGuests;
    public List<Profile> customers = new();
    public List<MainCatg> maincatg = new();
    public List<Catg> catg = new();
    public List<SubCatg> subcatg = new();
    public List<Product> products = new();
    public List<DevData> devices = new();
}

public class ShopState
{
    public const int OtpSeconds = 120;
    static readonly JsonSerializerOptions Opt = new() { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static string ToJson(object o) => JsonSerializer.Serialize(o, Opt);

    public readonly object Lock = new();
    public string DataFile { get; }
    public ShopData Data { get; }
    public Dictionary<string, Device> Devices { get; } = new();
    readonly Dictionary<string, string> sent = new();

    /// <summary>
    /// Every device listed in the data file starts as Registered. Its profile is copied from the
    /// customer with the same mobile number, or holds just that number, and its stored orders are
    /// completed from the product list.
    /// </summary>
    public ShopState(string dataFile)
    {
        DataFile = dataFile;
        Data = Load();
        foreach (var dd in Data.devices)
        {
            var d = Dev(dd.unid);
            d.State = Reg.Registered;
            d.Profile = Customer(Data.customers, dd.MOBNO)?.Copy() ?? new Profile { MOBNO = dd.MOBNO };
            foreach (var o in dd.orders)
            {
                if (o.USERNAME == "") o.USERNAME = d.Profile.USERNAME;
                if (o.ADDRESS == "") o.ADDRESS = Address(d.Profile);
                foreach (var l in o.lines) Fill(l, Prod(l.PRD_CODE), l.QTY, o.BILLDATE);
                d.Orders.Add(o);
            }
        }
    }

    ShopData Load() => JsonSerializer.Deserialize<ShopData>(File.ReadAllText(DataFile), Opt);

    public Device GetDevice(string unid) { lock (Lock) return Devices.GetValueOrDefault(unid ?? ""); }

    public string LastOtp(string mobno) { lock (Lock) return sent.GetValueOrDefault(mobno.Trim()); }

    Device Dev(string unid)
    {
        unid ??= "";
        if (!Devices.TryGetValue(unid, out var d)) Devices[unid] = d = new Device();
        return d;
    }

    static Profile Customer(List<Profile> list, string mob) => list.Find(c => c.MOBNO.Trim() == mob.Trim());

    // The customers list as the data file now has it (the shop may have added a number).
    List<Profile> Customers()
    {
        try { Data.customers = Load().customers ?? Data.customers; } catch (Exception) { }
        return Data.customers;
    }

    Product Prod(string code) => Data.products.Find(p => p.PRD_CODE == code);

    static bool Known(Device d) => d.State is Reg.Guest or Reg.Registered;
    static bool ValidMobile(string m) => m.Length == 10 && m.All(char.IsAsciiDigit);
    static string Today => DateTime.Now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    static string Address(Profile p) => string.Join("<br/>",
        new[] { p.PAR_ADD1, p.PAR_ADD2, p.PAR_ADD3, (p.CITY + " " + p.PIN).Trim() }.Select(s => s.Trim()).Where(s => s != ""));

    static void Fill(Line l, Product p, int qty, string date)
    {
        l.QTY = qty;
        l.BILLDATE = date;
        if (p == null) return;
        l.PRD_NAME = p.PRD_NAME;
        l.IMAGENAME = p.IMG;
        l.PRD_UNIT = p.PRD_UNIT;
        l.RATE = p.RATE;
        l.AMT = qty * p.RATE;
    }

    object OtpReply(Device d, int result, string message = "") => new
    {
        result,
        message,
        otptext = $"OTP sent to {d.Otp.Mobno[..2]}xxxxxx{d.Otp.Mobno[^2..]}\\nEnter it below",
        otpexpiry = Math.Max(0, (int)Math.Ceiling((d.Otp.Expires - DateTime.UtcNow).TotalSeconds)),
    };

    void SendOtp(Device d, string mobno, bool forProfile)
    {
        var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
        d.Otp = new Otp { Mobno = mobno, Code = code, Expires = DateTime.UtcNow.AddSeconds(OtpSeconds), ForProfile = forProfile };
        sent[mobno] = code;
        // The code goes to the console and to sent instead of out as a text message. After
        // OtpSeconds, which is 120 seconds, chkotp answers that it has expired.
        Console.WriteLine($"SMS to {mobno}: {code}");
    }

    static object R(int result, string message = "") => new { result, message };

    // Answers one page; null for a page the shop does not have.
    public List<object> Handle(string page, Func<string, string> q)
    {
        page = page.ToLowerInvariant();
        if (!page.EndsWith(".aspx")) return null;
        // Query values are trimmed, and a null value reads as empty, so the checks below compare
        // with "". The page name loses its case and ".aspx", so "ChkOtp.aspx" is answered as
        // chkotp.
        lock (Lock) return Answer(page[..^5], s => (q(s) ?? "").Trim());
    }

    List<object> Answer(string page, Func<string, string> q)
    {
        // Every page, even a catalog page, creates a Device entry for the unid it gets. A missing
        // unid uses the empty key.
        var d = Dev(q("unid"));
        var p = d.Profile;
        switch (page)
        {
            case "chkuid":
                if (d.State == Reg.AwaitingApproval && Customer(Customers(), p.MOBNO) != null) d.State = Reg.Registered;
                return [d.State switch
                {
                    Reg.Guest or Reg.Registered => new { result = 1, message = "", username = p.USERNAME },
                    Reg.AwaitingApproval => R(2, "Your registration is awaiting the shop's approval. Please check again later."),
                    Reg.AwaitingOtp => OtpReply(d, 10),
                    _ => R(Data.allowGuests ? 250 : 251),
                }];

            case "register":
                if (q("skip") == "1")
                {
                    if (!Data.allowGuests) return [R(251, "Please register to continue.")];
                    d.State = Reg.Guest;
                    d.Profile = new Profile { USERNAME = "Guest", MOBNO = " 9999999999" };
                    d.Otp = null;
                    return [R(3)];
                }
                var np = new Profile();
                foreach (var f in typeof(Profile).GetFields()) f.SetValue(np, q(f.Name.ToLowerInvariant()));
                if (np.USERNAME == "") return [R(4, "Please enter your name.")];
                if (!ValidMobile(np.MOBNO)) return [R(4, "Please enter a valid 10-digit mobile number.")];
                if (np.PIN == "") return [R(4, "Please enter the PIN code.")];
                var c = Customer(Customers(), np.MOBNO);
                d.Profile = np;
                d.Otp = null;
                if (c == null)
                {
                    d.State = Reg.AwaitingApproval;
                    return [R(2, "Thank you for registering. Your registration is awaiting the shop's approval.")];
                }
                // The stored fields of a known customer fill any field the form left empty, so a
                // form with only name, number and PIN takes the address on file.
                foreach (var f in typeof(Profile).GetFields())
                    if ((string)f.GetValue(np) == "") f.SetValue(np, f.GetValue(c));
                d.State = Reg.AwaitingOtp;
                SendOtp(d, np.MOBNO, false);
                return [OtpReply(d, 10)];

            case "chkotp":
                var o = d.Otp;
                if (o == null) return [R(0, "Invalid OTP.")];
                if (DateTime.UtcNow > o.Expires) return [R(2, "OTP expired.")];
                if (q("otp") != o.Code) return [R(0, "Invalid OTP.")];
                d.Otp = null;
                if (o.ForProfile) d.VerifiedMobile = o.Mobno;
                else if (d.State == Reg.AwaitingOtp) d.State = Reg.Registered;
                return [R(1)];

            case "resendotp":
                var mob = q("mobno");
                if (q("mobverify") == "1" && mob != "")
                {
                    if (!Known(d)) return [R(0, "This device is not registered.")];
                    if (!ValidMobile(mob)) return [R(0, "Please enter a valid 10-digit mobile number.")];
                    SendOtp(d, mob, true);
                }
                else if (d.Otp != null) SendOtp(d, d.Otp.Mobno, d.Otp.ForProfile);
                else return [R(0, "No OTP is pending.")];
                return [OtpReply(d, 1)];

            case "deleteregister":
                if (d.State is not (Reg.AwaitingOtp or Reg.AwaitingApproval)) return [R(0, "No registration is pending.")];
                d.State = Reg.Unknown;
                d.Profile = new Profile();
                d.Otp = null;
                return [R(1)];

            case "getuser":
                return Known(d) ? [p] : [];

            case "updateuser":
                mob = q("mobno");
                // An update passes if the mobile number was verified through resendotp with
                // mobverify=1 and then chkotp. For a Registered device it also passes if the
                // number is unchanged.
                if (!Known(d) || mob == "" || mob != d.VerifiedMobile && (d.State != Reg.Registered || mob != p.MOBNO.Trim()))
                    return [R(0, "The mobile number is not verified.")];
                d.Profile = new Profile();
                foreach (var f in typeof(Profile).GetFields()) f.SetValue(d.Profile, q(f.Name.ToLowerInvariant()));
                d.State = Reg.Registered;
                d.VerifiedMobile = null;
                return [R(1)];

            case "logout":
                d.State = Reg.Unknown;
                d.Profile = new Profile();
                d.Cart.Clear();
                d.Otp = null;
                d.VerifiedMobile = null;
                return [new { message = "You have been signed out." }];

            case "getmaincatg":
                return Data.maincatg.Select(m => (object)new { m.CCODE, m.NAME, m.PRD_IMAGE }).ToList();

            case "getcategory":
                var mc = Data.maincatg.Find(m => m.CCODE.ToString() == q("mcatg"));
                var res = new List<object>();
                if (mc == null) return res;
                for (int g = 1; g <= 2; g++)
                {
                    var cs = Data.catg.Where(x => x.MCATG == mc.CCODE && x.FAVORDER == g).ToList();
                    if (cs.Count == 0) continue;
                    // Each FAVORDER group, 1 then 2, is headed by a row with CCODE 0 and ORD 0
                    // that takes its name from groups. Its categories follow with ORD 1.
                    res.Add(new { CCODE = 0, CATEGORY = mc.groups.ElementAtOrDefault(g - 1) ?? "", PRD_IMAGE = "", CNT = 0, ORD = 0, FAVORDER = g });
                    res.AddRange(cs.Select(x => new { x.CCODE, x.CATEGORY, x.PRD_IMAGE, CNT = Data.subcatg.Count(s => s.CATG == x.CCODE), ORD = 1, x.FAVORDER }));
                }
                return res;

            case "getsubcatg":
                return Data.subcatg.Where(s => s.CATG.ToString() == q("catg"))
                    .Select(s => (object)new { s.CCODE, s.NAME, s.PRD_IMAGE, CNT = Data.products.Count(x => x.SUBCATG == s.CCODE) }).ToList();

            case "getprdlist":
                var all = q("ntype").ToUpperInvariant() == "S";
                return Data.products.Where(x => all || x.SUBCATG.ToString() == q("subcatg")).Select(x =>
                {
                    var sc = Data.subcatg.Find(s => s.CCODE == x.SUBCATG);
                    string Img(int i) => x.IMGS.ElementAtOrDefault(i) ?? "";
                    int Has(int i) => Img(i) == "" ? 0 : 1;
                    return (object)new
                    {
                        x.PRD_CODE, x.PRD_NAME,
                        CATEGORY = Data.catg.Find(k => k.CCODE == sc?.CATG)?.CATEGORY ?? "", SUBCATG = sc?.NAME ?? "",
                        x.IMG, IMG1 = Img(0), IMG2 = Img(1), IMG3 = Img(2), IMGYESNO1 = Has(0), IMGYESNO2 = Has(1), IMGYESNO3 = Has(2),
                        TIMG = x.IMG, x.INNERPACK, x.MRP, x.RATE, DISC = x.MRP - x.RATE, x.GSTTAX, x.MOQ,
                        x.PRD_UNIT, x.PRD_DESC, x.OUTOFSTOCK, x.BACKCOLOR,
                    };
                }).ToList();

            case "getcart":
                return [new { CNT = d.Cart.Count }];

            case "chkproduct":
                var pr = Prod(q("prd_code"));
                return [new { status = !Known(d) ? 0 : pr == null || pr.OUTOFSTOCK == 1 ? 3 : d.Cart.Any(l => l.PRD_CODE == pr.PRD_CODE) ? 2 : 1 }];

            case "savecart":
                if (!Known(d)) return [R(0, "This device is not registered.")];
                pr = Prod(q("prd_code"));
                if (!int.TryParse(q("quantity"), out var qty) || qty <= 0 || pr == null) return [R(3, "Invalid product or quantity.")];
                var line = d.Cart.Find(l => l.PRD_CODE == pr.PRD_CODE);
                if (line != null && q("edit") != "1") return [R(2, "This product is already in your cart.")];
                if (line == null) d.Cart.Add(line = new Line { PRD_CODE = pr.PRD_CODE });
                Fill(line, pr, qty, Today);
                line.REMARKS = q("remarks");
                return [R(1)];

            case "getcartdet":
                return d.Cart.Select(l =>
                {
                    var x = Prod(l.PRD_CODE);
                    return (object)new
                    {
                        l.PRD_CODE, l.PRD_NAME, l.IMAGENAME, l.QTY, l.RATE, l.AMT, l.REMARKS, l.BILLDATE,
                        PRDSTATUS = x == null || x.OUTOFSTOCK == 1 ? 0 : 1, MOQ = x?.MOQ ?? 0, l.PRD_UNIT,
                    };
                }).ToList();

            case "deletecart":
                return [R(d.Cart.RemoveAll(l => l.PRD_CODE == q("prd_code")) > 0 ? 1 : 0)];

            case "placeorder":
                if (!Known(d)) return [new { result = 0, message = "This device is not registered.", ORDNO = 0 }];
                if (d.Cart.Count == 0) return [new { result = 2, message = "Your cart is empty.", ORDNO = 0 }];
                if (d.State == Reg.Guest || (p.PAR_ADD1 + p.PAR_ADD2 + p.PAR_ADD3).Trim() == "")
                    return [new { result = 3, message = "Please update your profile with a delivery address.", ORDNO = 0 }];
                // Order numbers run one past the highest across all devices. With orders 3 and 7
                // stored, the next is 8; with none stored, it is 1.
                var no = Devices.Values.SelectMany(v => v.Orders).Select(v => v.ORDNO).DefaultIfEmpty(0).Max() + 1;
                d.Orders.Add(new Order { ORDNO = no, BILLDATE = Today, USERNAME = p.USERNAME, ADDRESS = Address(p), lines = d.Cart.ToList() });
                d.Cart.Clear();
                return [new { result = 1, message = $"Your order No. {no} has been placed.", ORDNO = no }];

            case "getbooking":
                if (q("option").ToLowerInvariant() == "summary")
                    return d.Orders.OrderByDescending(x => x.ORDNO).Select(x => (object)new
                    {
                        x.ORDNO, x.USERNAME, x.BILLDATE, QTY = x.lines.Count, QUANTITY = x.lines.Sum(l => l.QTY),
                        AMOUNT = x.lines.Sum(l => l.AMT), x.COMMENT,
                    }).ToList();
                var od = d.Orders.Find(x => x.ORDNO.ToString() == q("cnd"));
                return od == null ? [] : od.lines.Select((l, i) => (object)new
                {
                    SER_NO = i + 1, l.PRD_CODE, l.PRD_NAME, l.IMAGENAME, l.QTY, AMOUNT = l.AMT, od.STATUS, l.REMARKS,
                    PRDSTATUS = 0, od.USERNAME, od.BILLDATE, PAR_ADD1 = od.ADDRESS,
                }).ToList();

            case "aboutus": return [Data.about];
            case "tc": return [Data.terms];
            case "getcdet": return [Data.shop];
            case "getdetails": return [new { Data.SMSNO }];
            case "sharemsg": return [new { SHAREMSG = Data.sharemsg }];

            case "savefeedback":
                if (!Known(d)) return [R(0, "You are not subscribed with us.")];
                if (q("remarks") == "") return [R(2, "Please enter your feedback.")];
                d.Feedback.Add(q("remarks"));
                return [R(1)];
        }
        return null;
    }
}
