# Stand-in for the SenseVoice model (about 230 MB, not to be had here): writes a tiny model in the
# same format, model.int8.onnx, tokens.txt and checksums.json, into the folder given (default: this
# one). The real sherpa-onnx engine loads and runs it. Its first four output frames decode to the
# tags (language, emotion, event, itn); every other frame scores each character by the mean of its
# five mel bands against a fixed blank, so louder bands give their characters and silence gives none.
# Run with Debian's python3-onnx and python3-numpy: /usr/bin/python3 make_model.py [folder]
import hashlib, json, os, sys

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

TAGS = ["<|zh|>", "<|NEUTRAL|>", "<|Speech|>", "<|withitn|>"]
CHARS = "对面打野没闪现小心中路上单下龙塔"  # one per five of the 80 mel bands, low to high
THRESHOLD = 18.0  # log mel energy a band group must pass to beat blank
tokens = ["<blank>"] + TAGS + list(CHARS)
vocab = len(tokens)

weights = np.zeros((80, vocab), np.float32)
for band in range(80):
    weights[band, 1 + len(TAGS) + band // 5] = 1 / 5
tags = np.full((1, 4, vocab), -100, np.float32)
for i in range(4):
    tags[0, i, 1 + i] = 100

nodes = [
    helper.make_node("Slice", ["x", "zero", "bands", "two"], ["frames"]),  # first 80 of each LFR frame
    helper.make_node("MatMul", ["frames", "weights"], ["scores"]),
    helper.make_node("Slice", ["scores", "zero", "one", "one"], ["first"]),
    helper.make_node("Mul", ["first", "nothing"], ["blank_row"]),
    helper.make_node("Add", ["blank_row", "tags"], ["prefix"]),  # [N,4,V], whatever N is
    helper.make_node("Concat", ["prefix", "scores"], ["logits"], axis=1),
]
constants = [numpy_helper.from_array(np.array(v, np.int64), n) for n, v in
             [("zero", [0]), ("one", [1]), ("two", [2]), ("bands", [80])]]
constants += [numpy_helper.from_array(weights, "weights"), numpy_helper.from_array(tags, "tags"),
              numpy_helper.from_array(np.array(0, np.float32), "nothing")]
inputs = [helper.make_tensor_value_info("x", TensorProto.FLOAT, ["N", "T", 560])] + [
    helper.make_tensor_value_info(name, TensorProto.INT32, ["N"])
    for name in ["x_length", "language", "text_norm"]]
graph = helper.make_graph(nodes, "sense_voice_stand_in", inputs,
                          [helper.make_tensor_value_info("logits", TensorProto.FLOAT, ["N", "U", vocab])],
                          constants)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], ir_version=7)
meta = {"vocab_size": vocab, "lfr_window_size": 7, "lfr_window_shift": 6, "normalize_samples": 0,
        "with_itn": 1, "without_itn": 0, "lang_auto": 0, "lang_zh": 1, "lang_en": 2, "lang_ja": 3,
        "lang_ko": 4, "lang_yue": 5, "neg_mean": ",".join([str(-THRESHOLD)] * 560),
        "inv_stddev": ",".join(["1"] * 560)}
onnx.helper.set_model_props(model, {k: str(v) for k, v in meta.items()})
onnx.checker.check_model(model)

folder = sys.argv[1] if len(sys.argv) > 1 else os.path.dirname(os.path.abspath(__file__))
os.makedirs(folder, exist_ok=True)
onnx.save(model, os.path.join(folder, "model.int8.onnx"))
with open(os.path.join(folder, "tokens.txt"), "w", encoding="utf-8") as f:
    f.writelines(f"{t} {i}\n" for i, t in enumerate(tokens))
sums = {}
for name in ["model.int8.onnx", "tokens.txt"]:
    with open(os.path.join(folder, name), "rb") as f:
        sums[name] = hashlib.sha256(f.read()).hexdigest()
with open(os.path.join(folder, "checksums.json"), "w") as f:
    json.dump(sums, f, indent=2)
