# Build, tests and the two start commands (see README.md). Runs under Mono need MONO_IOMAP=all:
# the code builds paths with "\".
EXE     := $(CURDIR)/src/bin/Debug/net48/ZalteDex.exe
GAME    := $(CURDIR)/stubs/BelveRix/bin/Debug/net48/BelveRix.exe
CONSOLE := $(CURDIR)/build/libconsole.so
ROOT     ?= $(CURDIR)/build/game
MANIFEST ?= $(CURDIR)/build/update/v1/manifest.json
ARGS     ?=
XRUN    := $(if $(DISPLAY),,xvfb-run -a)
export MONO_IOMAP := all

.PHONY: build sample test window console

build:
	mkdir -p build
	gcc -shared -fPIC -O2 -Wall -o $(CONSOLE) stubs/console/console.c
	dotnet build src -nologo -v q -clp:NoSummary
	dotnet build stubs/BelveRix -nologo -v q -clp:NoSummary

# Two published versions of stubs/sample: v2 changes config.ini and drops data/old.pak.
sample: build
	rm -rf build/sample build/update/v1 build/update/v2
	mkdir -p build/sample/v1
	cp -r stubs/sample/. $(GAME) build/sample/v1/
	cp -r build/sample/v1 build/sample/v2
	echo "difficulty=hard" >> build/sample/v2/BelveRix/config.ini
	rm build/sample/v2/BelveRix/data/old.pak
	python3 stubs/server/publish.py build/sample/v1 build/update/v1 --version 1
	python3 stubs/server/publish.py build/sample/v2 build/update/v2 --version 2 --base 1

test: build
	LD_PRELOAD=$(CONSOLE) xvfb-run -a dotnet test tests -nologo

window: sample
	$(XRUN) mono $(EXE) --root $(ROOT) --manifest $(MANIFEST) $(ARGS)

console: sample
	LD_PRELOAD=$(CONSOLE) mono $(EXE) --silent --root $(ROOT) --manifest $(MANIFEST) $(ARGS)
