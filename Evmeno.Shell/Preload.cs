namespace Evmeno.Shell;

/// <summary>
/// The WebView2 preload: injected before any page script runs. Provides the `window.evmeno` API namespace with an API
/// method surface, implemented over WebView2's structured message-passing
/// (`chrome.webview`): method calls go out as JSON-serializable {seq, channel, args} messages and are
/// promise-correlated back; `on*` live feeds arrive as events. The method set is the complete API surface.
/// </summary>
internal static class Preload
{
    /// <summary>
    /// Returns early if window.evmeno already exists, so a second injection into the same
    /// document keeps the first frozen API. Outside WebView2 there is no chrome.webview, and no API
    /// is defined.
    /// </summary>
    public const string Script = """
    (() => {
      if (window.evmeno) return;
      const pending = new Map();
      let seq = 0;
      const listeners = Object.create(null);
      const wv = window.chrome && window.chrome.webview;
      if (!wv) return;

      wv.addEventListener('message', (e) => {
        const m = e.data;
        if (!m || typeof m !== 'object') return;
        if (m.__evmenoReply) {
          const p = pending.get(m.seq);
          if (!p) return;
          pending.delete(m.seq);
          if (m.ok) p.resolve(m.result);
          else p.reject(new Error(m.error || 'evmeno bridge error'));
          return;
        }
        if (m.__evmenoEvent) {
          const set = listeners[m.event];
          if (set) for (const h of Array.from(set)) { try { h(m.payload); } catch (_) {} }
        }
      });

      const invoke = (channel, args) => new Promise((resolve, reject) => {
        const id = ++seq;
        pending.set(id, { resolve, reject });
        try { wv.postMessage({ __evmeno: true, seq: id, channel, args }); }
        catch (err) { pending.delete(id); reject(err); }
      });

      const on = (event, handler) => {
        (listeners[event] || (listeners[event] = new Set())).add(handler);
        return () => { const s = listeners[event]; if (s) s.delete(handler); };
      };

      // method -> IPC channel (mirrors preload.ts exactly)
      const M = {
        getAppInfo: 'app:get-info',
        getMachineId: 'app:get-machine-id',
        getMachineInfo: 'app:get-machine-info',
        getLang: 'lang:get',
        setLang: 'lang:set',
        setTheme: 'theme:set',
        getRootState: 'activation:root-state',
        signup: 'activation:signup',
        signIn: 'activation:signin',
        recover: 'activation:recover',
        recheckEntitlement: 'activation:recheck',
        getAccount: 'account:get',
        setAccountPassword: 'account:set-password',
        signOut: 'account:sign-out',
        forgetIdentity: 'account:forget',
        redeemKey: 'account:redeem-key',
        pickAvatarSource: 'avatar:pick-source',
        applyAvatarCropForSignup: 'avatar:apply-signup',
        applyAvatarCropForAccount: 'avatar:apply-change',
        discardAvatarSource: 'avatar:discard-source',
        startCheckout: 'billing:start-checkout',
        quoteCheckout: 'billing:quote',
        cancelCheckoutWatch: 'billing:cancel-watch',
        getTrialOffer: 'billing:trial-offer',
        startTrial: 'billing:start-trial',
        getSupportNoticeDone: 'notice:support-done',
        markSupportNoticeDone: 'notice:support-mark',
        getStatus: 'status:get',
        getPcPolicy: 'pc:get-policy',
        getPcUsageToday: 'pc:get-usage-today',
        getPcUsageWeek: 'pc:get-usage-week',
        submitUninstallVerify: 'uninstall:verify',
        cancelUninstallVerify: 'uninstall:verify-cancel',
        startProtection: 'protection:start',
        getArmingState: 'protection:arming-state',
        armProtection: 'protection:arm',
        getPauseStatus: 'pause:status',
        setPausePassword: 'pause:set-password',
        pauseProtection: 'pause:pause',
        resumeProtection: 'pause:resume',
        getUpdateState: 'update:get-state',
        checkUpdate: 'update:check',
        applyUpdate: 'update:apply',
        installUpdate: 'update:install',
        getSelfBlocks: 'self:get-blocks',
        addSelfBlock: 'self:add-block',
        listApps: 'apps:list',
        describeApps: 'apps:describe',
        getProgramLock: 'plock:get',
        setProgramLock: 'plock:set',
        getKeywordRules: 'keywords:get',
        addKeywordRule: 'keywords:add',
        deleteKeywordRule: 'keywords:delete',
        deleteSelfBlock: 'self:delete-block',
        exportSelfBlocks: 'self:export-blocks',
        importSelfBlocks: 'self:import-blocks',
        getNetwork: 'network:get',
        setNetwork: 'network:set',
        getReferral: 'referral:get',
        getAccountDevices: 'account:devices',
        forgotPassword: 'account:forgot-password',
        resetPassword: 'account:reset-password',
        claimReferral: 'referral:claim',
        getModes: 'modes:get',
        saveMode: 'modes:save',
        deleteMode: 'modes:delete',
        startMode: 'modes:start',
        stopMode: 'modes:stop',
      };

      // on* method -> event channel
      const E = {
        onRootState: 'evt:root-state',
        onStatus: 'evt:status',
        onInstallProgress: 'evt:install-progress',
        onUpdateState: 'evt:update-state',
        onArmingState: 'evt:arming-state',
        onModes: 'evt:modes',
      };

      const evmeno = {};
      for (const name in M) { const ch = M[name]; evmeno[name] = (...args) => invoke(ch, args); }
      for (const name in E) { const ev = E[name]; evmeno[name] = (handler) => on(ev, handler); }
      Object.defineProperty(window, 'evmeno', { value: Object.freeze(evmeno) });
    })();
    """;
}
