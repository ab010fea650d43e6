/*
 * Factory and contract for one asset downloading process: it is started with StartDownloading,
 * stopped with Abort, and observed through IsFinished, HasErrors, Exception, IsAborted and a
 * computed byte count.
 */
namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
	using System;

	internal interface IAssetsDownloadingProcessFactory
	{
		IAssetsDownloadingProcess Construct(AssetsDownloadingProcess.Parameters parameters);
	}

	internal interface IAssetsDownloadingProcess
	{
		bool IsFinished { get; }

		bool HasErrors { get; }

		Exception Exception { get; }

		bool IsAborted { get; }

		void StartDownloading();

		int CalculateDownloadedBytes();

		void Abort();
	}
}
