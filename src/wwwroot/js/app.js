// The page functions the C# side calls through IJSRuntime (window, pool view and brain pages).

// Window and slot ids. The window page and the pool views are opened with ?windowId=N[&slotId=M]; client-side
// navigation drops the query string and a reload loses the globals, so both ids are also kept in sessionStorage.
(function () {
    const query = new URLSearchParams(window.location.search);
    const windowId = parseInt(query.get('windowId')) || parseInt(sessionStorage.getItem('dekutronWindowId')) || 0;
    const slotIdText = query.get('slotId') ?? sessionStorage.getItem('dekutronSlotId');
    const slotId = parseInt(slotIdText);
    if (windowId > 0) {
        window.dekutronWindowId = windowId;
        sessionStorage.setItem('dekutronWindowId', String(windowId));
    }
    if (slotId >= 0) {
        window.dekutronSlotId = String(slotId);
        sessionStorage.setItem('dekutronSlotId', String(slotId));
    }
})();

// Theme: the chosen theme name is kept in localStorage under getThemeStorageKey(); updateTheme() applies it
// as the "dark" class on the root element. No stored theme (or one that names neither dark nor light)
// follows the system colour scheme.
window.getThemeStorageKey = function () {
    return 'dekutron.theme';
};

window.updateTheme = function () {
    const theme = (localStorage.getItem(window.getThemeStorageKey()) || '').toLowerCase();
    let isDark;
    if (theme.includes('dark')) {
        isDark = true;
    } else if (theme.includes('light')) {
        isDark = false;
    } else {
        isDark = window.matchMedia('(prefers-color-scheme: dark)').matches;
    }
    document.documentElement.classList.toggle('dark', isDark);
};

window.updateTheme();

// Deep links and files sent to the BrainBox reach the window page through the handler it registers. Items
// that arrive before it registers wait here until it asks for them.
let deepLinkHandler = null;
let pendingDeepLink = null;
let brainBoxFilesHandler = null;
let pendingBrainBoxFiles = [];

window.setDeepLinkHandler = function (dotNetRef) {
    deepLinkHandler = dotNetRef;
};

window.checkPendingDeepLink = function () {
    const url = pendingDeepLink;
    pendingDeepLink = null;
    return url;
};

window.receiveDeepLink = function (url) {
    if (deepLinkHandler) {
        deepLinkHandler.invokeMethodAsync('HandleDeepLinkFromElectron', url);
    } else {
        pendingDeepLink = url;
    }
};

window.setBrainBoxFilesHandler = function (dotNetRef) {
    brainBoxFilesHandler = dotNetRef;
};

window.checkPendingBrainBoxFiles = function () {
    const paths = pendingBrainBoxFiles;
    pendingBrainBoxFiles = [];
    return paths;
};

window.receiveBrainBoxFiles = function (paths) {
    if (brainBoxFilesHandler) {
        brainBoxFilesHandler.invokeMethodAsync('HandleBrainBoxFilesFromElectron', paths);
    } else {
        pendingBrainBoxFiles = pendingBrainBoxFiles.concat(paths);
    }
};

// venusUtils: hints, theme colours and font size.
window.venusUtils = (function () {
    let hintRedirectRef = null;
    let hintElement = null;
    const appVars = ['--vapp-surface-1', '--vapp-text'];
    const userVars = ['--vuser-surface-1', '--vuser-text'];

    // In hint redirect mode (the window's toolbar strip, too short to show a hint below a button) the hint of
    // the hovered element is sent to .NET, which has the content view show it.
    function onMouseOver(e) {
        const target = e.target.closest && e.target.closest('[title],[data-hint]');
        if (!hintRedirectRef || !target) {
            return;
        }
        if (target.hasAttribute('title')) {
            target.setAttribute('data-hint', target.getAttribute('title'));
            target.removeAttribute('title');
        }
        const rect = target.getBoundingClientRect();
        hintRedirectRef.invokeMethodAsync('OnHintRedirect', target.id || '', target.getAttribute('data-hint'),
            rect.left + rect.width / 2, rect.bottom);
    }

    function onMouseOut(e) {
        const target = e.target.closest && e.target.closest('[data-hint]');
        if (hintRedirectRef && target && !target.contains(e.relatedTarget)) {
            hintRedirectRef.invokeMethodAsync('OnHintHide');
        }
    }

    function rgb(r, g, b) {
        return `rgb(${r}, ${g}, ${b})`;
    }

    return {
        setHintRedirectModeFromDotNet(dotNetRef) {
            hintRedirectRef = dotNetRef;
            document.addEventListener('mouseover', onMouseOver);
            document.addEventListener('mouseout', onMouseOut);
        },

        clearHintRedirectMode() {
            hintRedirectRef = null;
            document.removeEventListener('mouseover', onMouseOver);
            document.removeEventListener('mouseout', onMouseOut);
        },

        // Shows a hint with its top centre at (x, y); direction "up" means it hangs below the point.
        showHintAt(x, y, text, options) {
            if (!hintElement) {
                hintElement = document.createElement('div');
                hintElement.className = 'venus-hint';
                document.body.appendChild(hintElement);
            }
            hintElement.textContent = text;
            hintElement.style.display = 'block';
            const width = hintElement.offsetWidth;
            const left = Math.max(4, Math.min(x - width / 2, window.innerWidth - width - 4));
            const top = options && options.direction === 'down' ? y - hintElement.offsetHeight - 4 : y + 4;
            hintElement.style.left = left + 'px';
            hintElement.style.top = top + 'px';
        },

        hideHint() {
            if (hintElement) {
                hintElement.style.display = 'none';
            }
        },

        applyAppVenusCssVarsFromTwoColors(bgR, bgG, bgB, textR, textG, textB) {
            document.documentElement.style.setProperty(appVars[0], rgb(bgR, bgG, bgB));
            document.documentElement.style.setProperty(appVars[1], rgb(textR, textG, textB));
        },

        applyUserVenusCssVarsFromTwoColors(bgR, bgG, bgB, textR, textG, textB) {
            document.documentElement.style.setProperty(userVars[0], rgb(bgR, bgG, bgB));
            document.documentElement.style.setProperty(userVars[1], rgb(textR, textG, textB));
        },

        removeAppCssVars() {
            for (const name of appVars.concat(userVars)) {
                document.documentElement.style.removeProperty(name);
            }
        },

        setBaseFontSize(fontSize) {
            document.documentElement.style.fontSize = fontSize + 'px';
        }
    };
})();

// keyboardJS: global shortcut pause, native text undo/redo and the undo context of the focused element.
window.keyboardJS = (function () {
    let undoContextRef = null;

    function undoContext() {
        const el = document.activeElement;
        if (el && (el.isContentEditable || el.tagName === 'TEXTAREA' ||
            (el.tagName === 'INPUT' && !['button', 'checkbox', 'radio', 'submit'].includes(el.type)))) {
            return 'editable';
        }
        return 'none';
    }

    function onFocusChanged() {
        if (undoContextRef) {
            undoContextRef.invokeMethodAsync('UndoContextChangedAsync', undoContext());
        }
    }

    return {
        ignoreGlobalKeyboardShortcuts: false,

        setIgnoreGlobalKeyboardShortcuts(ignore) {
            this.ignoreGlobalKeyboardShortcuts = ignore;
        },

        nativeTextUndo() {
            document.execCommand('undo');
        },

        nativeTextRedo() {
            document.execCommand('redo');
        },

        getUndoContext() {
            return undoContext();
        },

        initUndoContextTracking(dotNetRef) {
            undoContextRef = dotNetRef;
            document.addEventListener('focusin', onFocusChanged);
            document.addEventListener('focusout', onFocusChanged);
        },

        disposeUndoContextTracking() {
            undoContextRef = null;
            document.removeEventListener('focusin', onFocusChanged);
            document.removeEventListener('focusout', onFocusChanged);
        }
    };
})();

// vulcanGestureRecognizer: a horizontal two-finger swipe (wheel events with a large sideways delta) calls
// OnSwipeRight (back) or OnSwipeLeft (forward) once per gesture.
window.vulcanGestureRecognizer = (function () {
    const threshold = 150;
    let gestureRef = null;
    let deltaX = 0;
    let fired = false;
    let resetTimer = null;

    function onWheel(e) {
        if (!gestureRef || Math.abs(e.deltaX) <= Math.abs(e.deltaY)) {
            return;
        }
        clearTimeout(resetTimer);
        resetTimer = setTimeout(() => { deltaX = 0; fired = false; }, 300);
        deltaX += e.deltaX;
        if (!fired && Math.abs(deltaX) > threshold) {
            fired = true;
            gestureRef.invokeMethodAsync(deltaX < 0 ? 'OnSwipeRight' : 'OnSwipeLeft');
        }
    }

    return {
        init(dotNetRef) {
            gestureRef = dotNetRef;
            window.addEventListener('wheel', onWheel, { passive: true });
        },

        cleanup() {
            gestureRef = null;
            window.removeEventListener('wheel', onWheel);
        }
    };
})();
