// The host's side: loads AudioFFT through Edge.js, starts the capture, prints ten lines of
// levels twice a second, then stops the capture and prints its state.
const edge = require('edge-js');
const path = require('path');

const assemblyFile = path.join(__dirname, '../src/bin/Release/net48/AudioFFT.dll');
const method = (methodName) => edge.func({ assemblyFile, typeName: 'AudioFFT.Startup', methodName });
const systemAudio = method('systemAudio');
const getFFTData = method('getFFTData');

const stop = systemAudio(null, true);
let lines = 0;
const timer = setInterval(() => {
  console.log(getFFTData({ lineNumber: 16, windowSize: 2 }, true).join(' '));
  if (++lines === 10) {
    clearInterval(timer);
    console.log(stop(null, true));
    process.exit();
  }
}, 500);
