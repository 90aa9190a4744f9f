// The graphics benchmark the /graphics-benchmark page runs: a number of moving Bezier curves drawn on its canvas each
// frame by the chosen renderer, with the frame rate and renderer info written into the page's elements.

const renderers = {
    canvas2d: { name: 'Canvas 2D', contextType: '2d' }
};

let state = null;

function makeCurve(width, height) {
    const point = () => ({ x: Math.random() * width, y: Math.random() * height, dx: Math.random() * 2 - 1, dy: Math.random() * 2 - 1 });
    return { points: [point(), point(), point(), point()], hue: Math.floor(Math.random() * 360) };
}

function resize() {
    const canvas = state.canvas;
    canvas.width = Math.max(1, canvas.clientWidth);
    canvas.height = Math.max(1, canvas.clientHeight);
    state.info.textContent = `${state.renderer.name} · ${state.curves.length.toLocaleString('en-US')} curves · ${canvas.width}×${canvas.height}`;
}

function drawFrame(time) {
    if (!state || !state.running) return;
    const { context, canvas, curves } = state;
    context.fillStyle = '#000';
    context.fillRect(0, 0, canvas.width, canvas.height);
    context.lineWidth = 1;
    for (const curve of curves) {
        for (const p of curve.points) {
            p.x += p.dx;
            p.y += p.dy;
            if (p.x < 0 || p.x > canvas.width) p.dx = -p.dx;
            if (p.y < 0 || p.y > canvas.height) p.dy = -p.dy;
        }
        const [a, b, c, d] = curve.points;
        context.strokeStyle = `hsl(${curve.hue}, 80%, 60%)`;
        context.beginPath();
        context.moveTo(a.x, a.y);
        context.bezierCurveTo(b.x, b.y, c.x, c.y, d.x, d.y);
        context.stroke();
    }
    // The frame rate over the last second.
    state.frames++;
    if (time - state.since >= 1000) {
        state.fps.textContent = `FPS: ${Math.round(state.frames * 1000 / (time - state.since))}`;
        state.frames = 0;
        state.since = time;
    }
    state.frame = requestAnimationFrame(drawFrame);
}

export const graphicsBenchmark = {
    /** Prepares the canvas and the curves; false when the canvas, the elements or the renderer are not there. */
    initialize(canvasId, rendererName, curveCount, fpsElementId, infoElementId) {
        graphicsBenchmark.destroy();
        const canvas = document.getElementById(canvasId);
        const fps = document.getElementById(fpsElementId);
        const info = document.getElementById(infoElementId);
        const renderer = renderers[rendererName];
        const context = canvas && renderer ? canvas.getContext(renderer.contextType) : null;
        if (!context || !fps || !info) return false;
        const curves = new Array(curveCount);
        state = { canvas, context, fps, info, renderer, curves, running: false, frame: 0, frames: 0, since: 0 };
        resize();
        for (let i = 0; i < curveCount; i++) curves[i] = makeCurve(canvas.width, canvas.height);
        window.addEventListener('resize', resize);
        return true;
    },

    start() {
        if (!state || state.running) return;
        state.running = true;
        state.frames = 0;
        state.since = performance.now();
        state.frame = requestAnimationFrame(drawFrame);
    },

    stop() {
        if (!state) return;
        state.running = false;
        cancelAnimationFrame(state.frame);
    },

    /** Stops and lets go of the canvas. */
    destroy() {
        if (!state) return;
        graphicsBenchmark.stop();
        window.removeEventListener('resize', resize);
        state = null;
    }
};
