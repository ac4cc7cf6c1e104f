/*
 * Reply holding the QR code URL under data.qrcodeUrl.
 */
namespace lorverel.net.result.syvirio
{
	public class GetQrcCodeResult : TqBaseResult
	{
		public QrcCodeResult data { get; set; }
	}

	public class QrcCodeResult
	{
		public string qrcodeUrl { get; set; }
	}
}
