/*
 * Holds the services that the resource code shares. Recreate disposes the old components, then
 * builds storage, remote provider, tracker and session config, and finally calls
 * InitializeContainer. InitializeContainer binds those instances into a new Zenject container and
 * registers the remaining singletons. It then resolves the key objects back into these fields and
 * publishes the container as ResourcesManager.Container. Initialize connects FileStorage.Default
 * and the Future call-stack flag to Config. Reload and quit are signalled through two events.
 */
using System;
using System.Threading;
using UnityEngine;
using Zenject;

namespace Tornelia.Stone.Resources.Internal
{
	using Utils;
	using AssetsDownloading;
	using AssetsDownloading.Internal;
	using Internal;
	using Logging;
	using Threading;

	internal class SharedObjects: IDisposable, ISharedObjects
	{
		/// <summary>
		/// Starts as an empty handler so Invoke needs no null check. OnReload fires it and then
		/// resets it, so each subscription fires at most once.
		/// </summary>
		public event EventHandler OnReloadEvent = (e, f) => {};
		public event EventHandler OnApplicationQuitEvent = (e, f) => {};

		/// <summary>
		/// Relative storage path passed to AssetBundleStorageProvider on every Recreate.
		/// </summary>
		private const string DATA_PATH = "storage";

		public ResourcesManager.Config		Config;

		public IAssetsListProcessor			ListProcessor;
		public RemoteDataProvider			Remote;
		public AssetsProgressTracker		Tracker;
		public string						HostURI;
		public string						Platform;
		public AssetBundleStorageProvider	Storage;
		public AssetBundleManager			BundleManager;
		public Action<string>				OnInternalError;
		public AssetsDownloadingManager		AssetsDownloadingManager;

		public SessionConfig				SessionConfig;

		public IAssetsBulkDownloaderFactory AssetsBulkDownloaderFactory;

		public bool							HasApplicationExited { get; private set; }

		/// <summary>
		/// Config must be assigned before this call, because Config.Timestamper and
		/// Config.ProduceThreadedCallStacks are read directly.
		/// </summary>
		public void Initialize ()
		{
			FileStorage.Default.SetSharedObjects(this);
			FileStorage.Default.SetTimestamper(Config.Timestamper);
			Future.ProduceSourceStack = Config.ProduceThreadedCallStacks;
		}

		/// <summary>
		/// Disposes the components and clears HostURI and Platform. Config, OnInternalError and
		/// SessionConfig stay as they are. HostURI has to be set again before a list download, or
		/// the relative URI is used alone.
		/// </summary>
		public void Dispose()
		{
			this.Remote?.Dispose();
			this.Tracker?.Dispose();
			this.Storage?.Dispose();
			this.ListProcessor?.Dispose();
			this.BundleManager?.Dispose();

			this.HostURI = null;
			this.Platform = null;

			this.AssetsDownloadingManager = null;
		}

		/// <summary>
		/// Order matters here. OnInternalError is assigned before Storage, which receives it, and
		/// Remote receives this object. All three are created before InitializeContainer binds
		/// them.
		/// </summary>
		public void Recreate (Action<RemoteDataProvider.DownloadException> onRemoteError, Action<string> onInternalError, Action<string> onLocalError)
		{
			Dispose();

			this.OnInternalError = onInternalError;
			this.Storage		= new AssetBundleStorageProvider(DATA_PATH, this.OnInternalError, FileStorage.Default);
			this.Remote			= new RemoteDataProvider(onRemoteError, onLocalError, this);
			this.Tracker		= new AssetsProgressTracker(this);

			this.ListProcessor?.Dispose();

			this.SessionConfig = new SessionConfig();
			this.InitializeContainer();
		}

		public IContainer InitializeContainer()
		{
			IContainer container = new ZenjectContainer();

			// Each instance is bound both as itself and as its interface, so constructors asking
			// for either type receive the same object.
			container.BindToInstance<ISharedObjects, SharedObjects>(this);
			container.BindInstance(this);
			container.BindInstance(this.Storage);
			container.BindToInstance<IAssetBundleStorageProvider, AssetBundleStorageProvider>(this.Storage);
			container.BindToInstance<IRemoteDataProvider, RemoteDataProvider>(this.Remote);
			container.BindInstance(this.SessionConfig);

			// Registrations have to exist before ResolveCachedObjects. Resolving builds the graph,
			// for example AssetsListProcessor receiving this object, Settings and
			// AssetsListDownloader.
			CreateObjectGraph(container);
			ResolveCachedObjects(container);

			ResourcesManager.Container = container;

			return container;
		}


		private void CreateObjectGraph(IContainer container)
		{
			container.BindAsSingle<AssetsDownloadingManager>();
			container.BindAsSingle<AssetsListDownloader>();
			container.BindToAsSignle<IAssetsBulkDownloaderFactory, AssetsBulkDownloaderFactory>();
			container.BindToAsSignle<IAssetsStorage, AssetsStorage>();
			container.BindToAsSignle<IBackgroundWorker, BackgroundWorker>();
			container.BindAsSingle<AssetBundleManager>();
			container.BindAsSingle<AssetsSaver>();
			container.BindToAsSignle<IAssetsListProcessor, AssetsListProcessor>();
			container.BindToAsSignle<IOldBundlesConverter, OldBundlesConverter>();
			container.BindAsSingle<Settings>();
			container.BindToAsSignle<IAssetsDownloadingProcessFactory, AssetsDownloadingProcessFactory>();
			container.BindToAsSignle<ISettingFactory, Tornelia.Stone.Internal.StoneSettingFactory>();
			container.BindToAsSignle<ISettingsProvider, Tornelia.Stone.Internal.SettingsProvider>();
			container.BindToAsSignle<ICouroutineRunner, Utils.CouroutineRunnerDefault>();
			container.BindToAsSignle<IAssetsToDownloadGatherer, AssetsToDownloadGatherer>();
		}

		/// <summary>
		/// Caches the resolved objects in fields so other code reaches them through this object. It
		/// also sets the static Settings.Instance to the container's Settings.
		/// </summary>
		private void ResolveCachedObjects(IContainer container)
		{
			this.AssetsDownloadingManager 	= container.Resolve<AssetsDownloadingManager>();
			this.AssetsBulkDownloaderFactory = container.Resolve<IAssetsBulkDownloaderFactory>();
			this.BundleManager				= container.Resolve<AssetBundleManager>();
			this.ListProcessor				= container.Resolve<IAssetsListProcessor>();
			Settings.Instance				= container.Resolve<Settings>();
		}

		/// <summary>
		/// Logs the description only when arguments were passed, since params gives an empty array
		/// when none are, and then forwards the message to the OnInternalError delegate.
		/// </summary>
		void ISharedObjects.OnInternalError(string message, params object[] description)
		{
			if (description.Length != 0)
				Log.Info("[Error description] ", description);
			this.OnInternalError?.Invoke(message);
		}

		public void OnReload()
		{
			OnReloadEvent.Invoke(this, EventArgs.Empty);
			OnReloadEvent = (e, f) => {};
		}

		public void OnApplicationQuit()
		{
			// The flag is set, and the barrier makes it visible to other threads, before the quit
			// handlers run. Unlike the reload event, these handlers are not reset.
			this.HasApplicationExited = true;
			Thread.MemoryBarrier();
			OnApplicationQuitEvent.Invoke(this, EventArgs.Empty);
		}
	}
}
