// Meeting recorder for the quick-notes page (imported as an ES module). Records the microphone
// in segments of segmentSeconds; each closed segment is a complete audio file handed to
// OnSegment(index, offset, duration, contentType, bytes), or to OnSilentSegment(index, offset,
// duration) when nothing louder than the silence threshold was heard in it.

const SILENCE_RMS = 0.01;
const TYPES = ['audio/webm;codecs=opus', 'audio/ogg;codecs=opus', 'audio/webm', 'audio/mp4'];

let session = null;

export function supported() {
    return !!(navigator.mediaDevices && navigator.mediaDevices.getUserMedia && window.MediaRecorder);
}

// Rejects with the browser's error name in the message (NotAllowedError, NotFoundError...),
// which the page reads to choose its notice.
export async function start(dotNetRef, meter, clock, segmentSeconds) {
    if (session) await cancel();
    if (!supported()) throw new Error('NotSupportedError: MediaRecorder is not available');
    let stream;
    try {
        stream = await navigator.mediaDevices.getUserMedia({ audio: true });
    } catch (e) {
        throw new Error(`${e.name || 'Error'}: ${e.message}`);
    }
    const type = TYPES.find(t => MediaRecorder.isTypeSupported(t)) || '';
    const audio = new AudioContext();
    const analyser = audio.createAnalyser();
    analyser.fftSize = 1024;
    audio.createMediaStreamSource(stream).connect(analyser);
    await audio.resume().catch(() => { });

    session = {
        ref: dotNetRef, meter, clock, stream, type, audio, analyser,
        segmentMs: Math.max(1, segmentSeconds) * 1000,
        samples: new Float32Array(analyser.fftSize),
        index: 0, elapsedMs: 0, runningSince: performance.now(),
        recorder: null, segmentStartMs: 0, heard: false, closing: Promise.resolve(),
    };
    const s = session;
    s.recorder = begin(s);
    s.timer = setInterval(() => tick(s), 100);
    return type || 'audio/webm';
}

function begin(s) {
    const recorder = new MediaRecorder(s.stream, s.type ? { mimeType: s.type } : undefined);
    const chunks = [];
    recorder.ondataavailable = e => { if (e.data && e.data.size) chunks.push(e.data); };
    recorder.done = new Promise(resolve => { recorder.onstop = () => resolve(new Blob(chunks, { type: recorder.mimeType || s.type })); });
    s.segmentStartMs = elapsed(s);
    s.heard = false;
    recorder.start();
    return recorder;
}

// Takes the running segment off the session, with its place in the recording fixed now.
function cut(s) {
    const segment = { recorder: s.recorder, index: s.index++, startMs: s.segmentStartMs, endMs: elapsed(s), heard: s.heard };
    if (segment.recorder.state !== 'inactive') segment.recorder.stop();
    return segment;
}

// Reports a closed segment to .NET; resolves once the page has it.
async function report(s, segment) {
    const blob = await segment.recorder.done;
    const offset = segment.startMs / 1000;
    const duration = (segment.endMs - segment.startMs) / 1000;
    if (segment.heard && blob.size) {
        const bytes = new Uint8Array(await blob.arrayBuffer());
        await s.ref.invokeMethodAsync('OnSegment', segment.index, offset, duration, (blob.type || s.type || 'audio/webm').split(';')[0], bytes);
    } else {
        await s.ref.invokeMethodAsync('OnSilentSegment', segment.index, offset, duration);
    }
}

function elapsed(s) {
    return s.elapsedMs + (s.runningSince === null ? 0 : performance.now() - s.runningSince);
}

function tick(s) {
    if (s !== session) return;
    s.analyser.getFloatTimeDomainData(s.samples);
    let sum = 0;
    for (const v of s.samples) sum += v * v;
    const rms = Math.sqrt(sum / s.samples.length);
    const level = s.runningSince === null ? 0 : rms;
    // Without a running audio graph nothing can be measured, so nothing is discarded as silence.
    if (level > SILENCE_RMS || s.audio.state !== 'running') s.heard = true;
    if (s.meter) s.meter.style.width = `${Math.min(100, Math.round(level * 400))}%`;
    if (s.clock) {
        const total = Math.floor(elapsed(s) / 1000);
        s.clock.textContent = [total / 3600, (total % 3600) / 60, total % 60].map(n => String(Math.floor(n)).padStart(2, '0')).join(':');
    }
    // Segment boundary: the running recorder is closed and a new one started on the same stream.
    if (s.runningSince !== null && elapsed(s) - s.segmentStartMs >= s.segmentMs) {
        const segment = cut(s);
        s.recorder = begin(s);
        s.closing = s.closing.then(() => report(s, segment)).catch(() => { });
    }
}

export function pause() {
    const s = session;
    if (!s || s.runningSince === null) return;
    s.recorder.pause();
    s.elapsedMs = elapsed(s);
    s.runningSince = null;
}

export function resume() {
    const s = session;
    if (!s || s.runningSince !== null) return;
    s.recorder.resume();
    s.runningSince = performance.now();
}

function release(s) {
    clearInterval(s.timer);
    s.stream.getTracks().forEach(t => t.stop());
    s.audio.close().catch(() => { });
    if (s.meter) s.meter.style.width = '0%';
    if (session === s) session = null;
}

// Ends the recording; resolves after the last segment has been handed to the page.
export async function stop() {
    const s = session;
    if (!s) return;
    clearInterval(s.timer);
    if (s.runningSince !== null) { s.elapsedMs = elapsed(s); s.runningSince = null; }
    const segment = cut(s);
    await s.closing;
    await report(s, segment);
    release(s);
}

// Drops the recording without reporting the running segment.
export async function cancel() {
    const s = session;
    if (!s) return;
    session = null;
    clearInterval(s.timer);
    cut(s);
    release(s);
}
